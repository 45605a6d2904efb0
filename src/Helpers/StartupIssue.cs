/*
 * Names the startup problems that StartupLocalization.Show reports to the user.
 */
namespace LanriRel.Helpers;

internal enum StartupIssue
{
    FileActivation,
    DataPreparation,
    UnexpectedError
}
