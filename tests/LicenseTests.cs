/*
 * Tests the license service against a local license server script and against an unreachable port.
 * It also tests the access gate that unlocks the app, and checks that a locked gate stops library
 * imports. Service builds a LicenseService from in-memory settings, a state file path, a server
 * URL and an anchor callback. The anchor string is what lets a saved key start in grace mode when
 * the server cannot be reached.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LanriRel.Models;
using LanriRel.Services.Implementations;
using Xunit;

namespace LanriRel.Tests;

public class LicenseTests
{
    /// <summary>
    /// Walks up from the test binary folder until the relative path exists, so the script is found
    /// wherever the build output sits.
    /// </summary>
    private static string RepositoryFile(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new FileNotFoundException(relative);
    }

    /// <summary>
    /// Binding port 0 lets the system pick a free port, and stopping the listener leaves that port
    /// closed, so a connection to it should be refused right away.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static LicenseService Service(string statePath, string server, string? anchor = null) =>
        new(new MemorySettings(), statePath, server, () => anchor, _ => { });

    [Fact]
    public async Task Activation_IsRefusedByTheStandInServerAndNothingIsSaved()
    {
        // Port 0 lets the script choose a free port. The script's first output line is read, and
        // its last space-separated word is taken as that port.
        using var server = Process.Start(new ProcessStartInfo("python3", [RepositoryFile("stubs/license_server.py"), "--port", "0"])
            { RedirectStandardOutput = true })!;
        try
        {
            var port = (await server.StandardOutput.ReadLineAsync())!.Split(' ')[^1];
            using var folder = new TempFolder();
            var license = Service(folder.File("license_state.dat"), $"http://127.0.0.1:{port}/api/license");
            var changes = new List<LicenseState>();
            license.LicenseStateChanged += (_, state) => changes.Add(state);

            // The surrounding spaces are expected to be trimmed from the key.
            var state = await license.ActivateAsync("  ABCD-EFGH  ");

            Assert.Equal("INVALID_KEY", state.RejectionCode);
            Assert.Equal(state, license.CurrentState);
            Assert.False(license.CanUseApplication);
            // A rejected key raises exactly one state change and writes no state file.
            Assert.Single(changes);
            Assert.False(File.Exists(folder.File("license_state.dat")));
        }
        finally { server.Kill(); }
    }

    [Fact]
    public async Task SavedKeyWithoutServer_IsOfflineAndLockedUnlessAnchoredGraceApplies()
    {
        using var folder = new TempFolder();
        var path = folder.File("license_state.dat");
        var validated = DateTime.UtcNow.AddHours(-1);
        // Writes a saved state validated one hour ago directly as JSON.
        File.WriteAllText(path, JsonSerializer.Serialize(new { LicenseKey = "KEY-1", LastValidatedUtc = validated }));
        var server = $"http://127.0.0.1:{ClosedPort()}/api/license";

        var offline = Service(path, server);
        await offline.InitializeAsync();
        Assert.Equal((LicenseStatus.SavedLicenseOffline, "KEY-1"), (offline.CurrentState.Status, offline.CurrentState.LicenseKey));
        Assert.False(offline.CanUseApplication);

        // The anchor is that same validation time in round-trip format. With it the saved key runs
        // in grace mode; without it the same file gives only the locked offline state.
        var grace = Service(path, server, validated.ToString("O"));
        await grace.InitializeAsync();
        Assert.Equal(LicenseStatus.GraceOffline, grace.CurrentState.Status);
        Assert.True(grace.CanUseApplication);

        // A missing state file means not activated.
        var firstStart = Service(folder.File("none.dat"), server);
        await firstStart.InitializeAsync();
        Assert.Equal(LicenseStatus.NotActivated, firstStart.CurrentState.Status);
        Assert.False(firstStart.CanUseApplication);
    }

    [Fact]
    public void Gate_UnlocksOnlyAfterStartupWithLicenceAndReportsChanges()
    {
        var gate = new ApplicationAccessGate();
        var changes = new List<bool>();
        gate.AccessChanged += (_, unlocked) => changes.Add(unlocked);

        // Licence access alone does not unlock the gate. CompleteStartup also needs its second
        // argument true, and only that call returns true.
        gate.UpdateLicenseAccess(true);
        Assert.False(gate.IsUnlocked);
        Assert.False(gate.CompleteStartup(true, false));
        Assert.True(gate.CompleteStartup(true, true));
        // Repeating the same licence value raises no event, so the only changes recorded are the
        // unlock and the reset.
        gate.UpdateLicenseAccess(true);
        gate.Reset();

        Assert.False(gate.IsUnlocked);
        Assert.Equal([true, false], changes);
    }

    [Fact]
    public async Task LockedGate_BlocksLibraryImport()
    {
        using var folder = new TempFolder();
        TestAudio.WriteWav(folder.File("a.wav"), 4410, i => 0.1f);
        var log = new RecordingLog();
        // A new gate is locked, so the scan must add no rows, leave the library path empty and log
        // one warning.
        var library = TestLibrary.Create(new ApplicationAccessGate(), log: log);

        await library.ProcessPathsAsync([folder.Path]);

        Assert.Empty(library.AudioFiles);
        Assert.Equal("", library.CurrentLibraryPath);
        Assert.Single(log.Warnings);
    }
}
