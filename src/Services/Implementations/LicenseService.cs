using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanriRel.Helpers;
using LanriRel.Models;
using LanriRel.Services.Interfaces;
using Microsoft.Win32;

namespace LanriRel.Services.Implementations;

/// <summary>
/// Asks the licence server whether a key may use the program. The key and the time of the last
/// accepted validation are kept in license_state.dat; the same time is anchored in the registry
/// (LastTrustedUtc), and only a matching anchor opens the offline grace period.
/// The server address comes from DJHELPER_LICENSE_SERVER, else the product's licence address.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    internal const string ServerVariable = "DJHELPER_LICENSE_SERVER";
    internal const string DefaultServer = "https://djhelper.example/api/license";
    internal const string ServerUnavailable = "SERVER_UNAVAILABLE";
    internal const string AnchorName = "LastTrustedUtc";
    private const string RegistryKey = @"Software\MileDex\DJHelper";
    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromHours(24);

    private readonly ISettingsService _settings;
    private readonly string _statePath;
    private readonly Uri _server;
    private readonly Func<string?> _readAnchor;
    private readonly Action<string> _writeAnchor;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public LicenseService(ISettingsService settings)
        : this(settings, Path.Combine(AppStoragePaths.DataRoot, "license_state.dat"),
            Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } server ? server : DefaultServer,
            ReadRegistryAnchor, WriteRegistryAnchor)
    {
    }

    internal LicenseService(ISettingsService settings, string statePath, string server,
        Func<string?> readAnchor, Action<string> writeAnchor)
    {
        _settings = settings;
        _statePath = statePath;
        _server = new Uri(server.TrimEnd('/') + "/");
        _readAnchor = readAnchor;
        _writeAnchor = writeAnchor;
    }

    public LicenseState CurrentState { get; private set; } = new(LicenseStatus.NotActivated);
    public bool CanUseApplication => CurrentState.Status is LicenseStatus.Active or LicenseStatus.GraceOffline;
    public event EventHandler<LicenseState>? LicenseStateChanged;

    public async Task InitializeAsync()
    {
        var saved = ReadSavedState();
        if (string.IsNullOrWhiteSpace(saved.LicenseKey))
        {
            SetState(new LicenseState(LicenseStatus.NotActivated));
            return;
        }
        await ValidateSavedAsync(saved);
    }

    /// <summary>Without force, an accepted validation younger than a day is kept as it is.</summary>
    public async Task RefreshValidationAsync(bool force)
    {
        var saved = ReadSavedState();
        if (string.IsNullOrWhiteSpace(saved.LicenseKey)) return;
        if (!force && CurrentState.Status == LicenseStatus.Active
            && DateTime.UtcNow - saved.LastValidatedUtc < RevalidationInterval) return;
        await ValidateSavedAsync(saved);
    }

    public async Task<LicenseState> ActivateAsync(string licenseKey)
    {
        var key = licenseKey.Trim();
        var (accepted, code) = await AskServerAsync("activate", key);
        if (accepted)
        {
            Accept(key);
        }
        else
        {
            // Nothing is saved: the state keeps its saved key and carries the refusal code.
            SetState(CurrentState with { RejectionCode = code });
        }
        return CurrentState;
    }

    public void OpenPurchasePage() => StoreExternalLinks.TryOpen(StorePublicPage.Purchase, _settings.Config.Language);

    private async Task ValidateSavedAsync(LicenseState saved)
    {
        var (accepted, code) = await AskServerAsync("validate", saved.LicenseKey!);
        if (accepted) Accept(saved.LicenseKey!);
        else if (code != ServerUnavailable) SetState(new LicenseState(LicenseStatus.Rejected, code, saved.LicenseKey));
        else SetState(new LicenseState(InGracePeriod(saved) ? LicenseStatus.GraceOffline : LicenseStatus.SavedLicenseOffline,
            null, saved.LicenseKey) { LastValidatedUtc = saved.LastValidatedUtc });
    }

    /// <summary>
    /// Grace needs a last validation within the period, not in the future, and the same time in
    /// the registry anchor.
    /// </summary>
    private bool InGracePeriod(LicenseState saved)
    {
        if (saved.LastValidatedUtc is not { } last) return false;
        var now = DateTime.UtcNow;
        string? anchor;
        try { anchor = _readAnchor(); }
        catch (Exception ex) when (IsAnchorError(ex))
        { return false; }
        return last <= now && now - last <= GracePeriod && anchor == last.ToString("O");
    }

    private void Accept(string key)
    {
        var now = DateTime.UtcNow;
        var state = new LicenseState(LicenseStatus.Active, null, key) { LastValidatedUtc = now };
        AtomicFileWriter.WriteAllText(_statePath, JsonSerializer.Serialize(new SavedLicense(key, now)));
        try { _writeAnchor(now.ToString("O")); }
        catch (Exception ex) when (IsAnchorError(ex)) { }
        SetState(state);
    }

    /// <summary>
    /// Returns (true, null) when the server accepts, (false, its code) when it refuses, and
    /// (false, SERVER_UNAVAILABLE) when it cannot be reached or does not answer as expected.
    /// </summary>
    private async Task<(bool Accepted, string Code)> AskServerAsync(string action, string key)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_server, action),
                new { licenseKey = key, product = "MileDex DJ Helper", version = AppInfo.Version });
            var answer = await response.Content.ReadFromJsonAsync<ServerAnswer>();
            if (answer?.Valid == true && response.IsSuccessStatusCode) return (true, "");
            if (answer?.Valid == false) return (false, Regex.IsMatch(answer.Code ?? "", "^[A-Z0-9_]{1,40}$") ? answer.Code! : "INVALID_KEY");
            return (false, ServerUnavailable);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return (false, ServerUnavailable);
        }
    }

    private LicenseState ReadSavedState()
    {
        try
        {
            if (!File.Exists(_statePath) || new FileInfo(_statePath).Length > 64 * 1024) return new(LicenseStatus.NotActivated);
            var saved = JsonSerializer.Deserialize<SavedLicense>(File.ReadAllText(_statePath));
            return new LicenseState(LicenseStatus.NotActivated, null, saved?.LicenseKey) { LastValidatedUtc = saved?.LastValidatedUtc };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(LicenseStatus.NotActivated);
        }
    }

    private void SetState(LicenseState state)
    {
        CurrentState = state;
        LicenseStateChanged?.Invoke(this, state);
    }

    /// <summary>The registry anchor cannot be read or written (no registry here, or no access).</summary>
    private static bool IsAnchorError(Exception ex) => ex is PlatformNotSupportedException or UnauthorizedAccessException
        or System.Security.SecurityException or IOException;

    private static string? ReadRegistryAnchor() => StoreMigrationBootstrap.ReadRegistry(RegistryKey, AnchorName);

    private static void WriteRegistryAnchor(string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
        key.SetValue(AnchorName, value, RegistryValueKind.String);
    }

    private sealed record SavedLicense(string LicenseKey, DateTime? LastValidatedUtc);
    private sealed record ServerAnswer(bool? Valid, string? Code);
}
