/*
 * Builds a StoreDataMigration over the local storage root, with registry reads and writes under
 * one current-user key. It runs the migration with a check for other running copies of this
 * program and returns the string that Run produces.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace LanriRel.Helpers;

internal static class StoreMigrationBootstrap
{
    internal static string Prepare()
    {
        var migration = new StoreDataMigration(AppStoragePaths.LocalRoot,
            name => ReadRegistry(@"Software\MileDex\DJHelper", name),
            name => ReadRegistry(@"Software\MileDex\DJHelper", name),
            (name, value) =>
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\MileDex\DJHelper");
                key.SetValue(name, value, RegistryValueKind.String);
            });
        // The callback reports true when any process with the current process name has a different
        // Id. Each Process handle is disposed as it is checked.
        return migration.Run(() =>
        {
            using var current = Process.GetCurrentProcess();
            bool peer = false;
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            { using (process) if (process.Id != current.Id) peer = true; }
            return peer;
        });
    }

    /// <summary>
    /// Returns null when the subkey is absent or the value is not a string.
    /// </summary>
    internal static string? ReadRegistry(string subkey, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subkey);
        return key?.GetValue(name) as string;
    }
}
