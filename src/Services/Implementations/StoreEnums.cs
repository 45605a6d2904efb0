/*
 * Two small outcome sets: one for a user-data export, one for a public page.
 */
namespace LanriRel.Services.Implementations;

internal enum StoreExportOutcome
{
    Cancelled,
    Saved,
    Unsafe,
    Failed
}

internal enum StorePublicPage
{
    Purchase,
    Privacy,
    Terms
}
