/*
 * Checks a published release and reports the results as JSON. It records runtime facts, requires
 * Windows and x64, requires several bundled files, checks the metadata library's assembly name,
 * opens an in-memory SQLite database, and builds and lays out packaged views. Each check adds a
 * message to a shared failures list rather than throwing, so one failure doesn't stop the others.
 * The report is written only when an output argument is given. The exit code is 0 when every check
 * passed, 2 when any failed, and 3 when the report couldn't be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace LanriRel
{
    internal static class RuntimeSelfTest
    {
        /// <summary>
        /// Matched case-insensitively, and only the first matching argument counts. For example,
        /// --self-test-output="reports\self.json" yields reports\self.json, resolved against the
        /// current directory.
        /// </summary>
        private const string OutputArgumentPrefix = "--self-test-output=";

        internal static int Run(IEnumerable<string> arguments)
        {
            var result = new Dictionary<string, object?>
            {
                ["product"] = "MileDex DJ Helper",
                ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown",
                ["framework"] = RuntimeInformation.FrameworkDescription,
                ["architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["windows"] = OperatingSystem.IsWindows()
            };
            var failures = new List<string>();

            Require(OperatingSystem.IsWindows(), "The release must run on Windows.", failures);
            Require(RuntimeInformation.ProcessArchitecture == Architecture.X64, "The published release must run as x64.", failures);

            var baseDirectory = AppContext.BaseDirectory;
            RequireFile(Path.Combine(baseDirectory, "TagLibSharp.dll"), failures);
            RequireFile(Path.Combine(baseDirectory, "THIRD_PARTY_NOTICES.txt"), failures);
            RequireFile(Path.Combine(baseDirectory, "THIRD_PARTY_LICENSES", "LGPL-2.1.txt"), failures);
            RequireFile(Path.Combine(baseDirectory, "ThirdPartySources", "TagLibSharp-2.3.0-library-source.zip"), failures);

            var taglibPath = Path.Combine(baseDirectory, "TagLibSharp.dll");
            // Inspected only when the file exists; a missing file has already been recorded by
            // RequireFile.
            if (File.Exists(taglibPath))
            {
                try
                {
                    // Reads the assembly's identity from the file without loading it into the
                    // process.
                    var assemblyName = AssemblyName.GetAssemblyName(taglibPath);
                    Require(string.Equals(assemblyName.Name, "TagLibSharp", System.StringComparison.Ordinal), "The external metadata library has an unexpected assembly identity.", failures);
                    result["tagLibVersion"] = assemblyName.Version?.ToString();
                }
                catch (System.Exception ex)
                {
                    failures.Add("TagLibSharp.dll could not be inspected: " + ex.Message);
                }
            }

            try
            {
                // Sets up the native SQLite provider before the first connection. A failure
                // records only the exception type name.
                SQLitePCL.Batteries_V2.Init();
                // Uses an in-memory database, so no file is created or opened.
                using var connection = new SqliteConnection("Data Source=:memory:");
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT sqlite_version()";
                result["sqliteNativeVersion"] = command.ExecuteScalar()?.ToString();
            }
            catch (System.Exception ex)
            {
                failures.Add("The packaged SQLite engine could not be loaded: " + ex.GetType().Name);
            }

            // Every non-abstract UserControl in LanriRel.Views with a parameterless constructor is
            // created and laid out at 1280x800. One failing view is recorded without stopping the
            // others.
            var renderedViews = new List<string>();
            var viewTypes = Assembly.GetExecutingAssembly().GetTypes()
                .Where(type => type.Namespace == "LanriRel.Views"
                               && typeof(UserControl).IsAssignableFrom(type)
                               && !type.IsAbstract
                               && type.GetConstructor(System.Type.EmptyTypes) != null);
            foreach (var viewType in viewTypes)
            {
                try
                {
                    var view = (UserControl)System.Activator.CreateInstance(viewType)!;
                    view.Measure(new Size(1280, 800));
                    view.Arrange(new Rect(0, 0, 1280, 800));
                    view.UpdateLayout();
                    renderedViews.Add(viewType.Name);
                }
                catch (System.Exception ex)
                {
                    // GetBaseException reports the innermost cause, since CreateInstance wraps
                    // constructor exceptions in TargetInvocationException.
                    failures.Add("Packaged view " + viewType.Name + ": " + ex.GetBaseException().Message);
                }
            }

            result["renderedViews"] = renderedViews;
            result["passed"] = failures.Count == 0;
            result["failures"] = failures;

            var serialized = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            var outputArgument = arguments.FirstOrDefault(arg => arg.StartsWith(OutputArgumentPrefix, System.StringComparison.OrdinalIgnoreCase));
            // Trim removes double quotes from both ends of the value.
            var outputPath = outputArgument?.Substring(OutputArgumentPrefix.Length).Trim('"');
            // With no argument or a blank value, nothing is written and only the exit code carries
            // the result.
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                try
                {
                    var fullPath = Path.GetFullPath(outputPath);
                    // Creates any missing parent folders before writing.
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                    File.WriteAllText(fullPath, serialized);
                }
                catch
                {
                    // Non-zero exit remains the authoritative machine-readable failure.
                    return 3;
                }
            }

            return failures.Count == 0 ? 0 : 2;
        }

        private static void RequireFile(string path, ICollection<string> failures)
        {
            // Only the file name goes into the message, not the full install path.
            Require(File.Exists(path), "Required release file is missing: " + Path.GetFileName(path), failures);
        }

        private static void Require(bool condition, string message, ICollection<string> failures)
        {
            if (!condition)
            {
                failures.Add(message);
            }
        }
    }
}
