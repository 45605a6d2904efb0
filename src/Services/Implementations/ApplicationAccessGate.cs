/*
 * A thread-safe unlock flag built from two conditions. Every change runs through Update, which
 * applies the change, recomputes both conditions and compares the result with the previous state,
 * all under one lock.
 */
using LanriRel.Services.Interfaces;

namespace LanriRel.Services.Implementations;

/// <summary>
/// Unlocked only when startup has completed and the licence allows use. AccessChanged is raised
/// only when IsUnlocked changes.
/// </summary>
public sealed class ApplicationAccessGate : IApplicationAccessGate
{
    private readonly object _sync = new();
    private bool _startupCompleted;
    private bool _licenseAllowsUse;
    private bool _isUnlocked;

    public event EventHandler<bool>? AccessChanged;

    public bool IsUnlocked { get { lock (_sync) return _isUnlocked; } }

    /// <summary>
    /// Clears both conditions. AccessChanged(false) is raised only if the gate was unlocked before.
    /// </summary>
    public void Reset() => Update(() => { _startupCompleted = false; _licenseAllowsUse = false; });

    public void UpdateLicenseAccess(bool canUseApplication) => Update(() => _licenseAllowsUse = canUseApplication);

    public bool CompleteStartup(bool hasTrackedFiles, bool canUseApplication) =>
        Update(() => { _startupCompleted = true; _licenseAllowsUse = canUseApplication; });

    private bool Update(Action change)
    {
        bool unlocked, changed;
        lock (_sync)
        {
            change();
            // For example, startup completed but the licence refused gives false, with no event if
            // the gate was already locked.
            unlocked = _startupCompleted && _licenseAllowsUse;
            changed = unlocked != _isUnlocked;
            _isUnlocked = unlocked;
        }
        // The event is raised after the lock is released, so a handler that reads IsUnlocked from
        // another thread does not wait on it.
        if (changed) AccessChanged?.Invoke(this, unlocked);
        return unlocked;
    }
}
