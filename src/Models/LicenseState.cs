namespace LanriRel.Models;

/// <summary>
/// NotActivated and Rejected are locked; Active and GraceOffline allow use; SavedLicenseOffline is
/// a saved key that could not be validated and is locked.
/// </summary>
public enum LicenseStatus
{
    NotActivated,
    Active,
    GraceOffline,
    SavedLicenseOffline,
    Rejected
}

public sealed record LicenseState(LicenseStatus Status, string? RejectionCode = null, string? LicenseKey = null)
{
    /// <summary>Time of the last validation the licence server accepted.</summary>
    public DateTime? LastValidatedUtc { get; init; }
}
