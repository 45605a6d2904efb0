namespace LanriRel.Models;

/// <summary>
/// Verdict of the spectral authenticity check. Pending is the default of a result that has not
/// been analysed yet.
/// </summary>
public enum AuthenticityStatus
{
    Pending,
    VerifiedReal,
    DarkMasterAnalog,
    FakeUpscaled,
    CorruptOrHeavyClipping,
    SuspiciousOrInconclusive
}
