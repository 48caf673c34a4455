using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace CombinedPrintScheduler
{
    /// <summary>
    /// Finds the installed Revit.exe of each supported year.
    /// Order: Registry (HKLM\SOFTWARE\Autodesk\Revit) → default install folder.
    /// </summary>
    public static class RevitPathDetector
    {
        /// <summary>
        /// Years the exporter supports, newest first. Revit's own PDF export came with 2022.
        /// </summary>
        public static readonly string[] SupportedVersions = { "2026", "2025", "2024", "2023", "2022" };

        /// <summary>
        /// Returns (version, Revit.exe path) for each supported year that is installed, newest
        /// first, each exe once.
        /// </summary>
        public static List<(string version, string path)> GetAllInstalled()
        {
            var results = new List<(string, string)>();
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var version in SupportedVersions)
            {
                var exe = GetRevitExePath(version);
                if (exe != null && seenPaths.Add(exe))
                    results.Add((version, exe));
            }
            return results;
        }

        /// <summary>
        /// The Revit.exe of that year where it exists, else null.
        /// </summary>
        public static string GetRevitExePath(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;

            // ── Registry: HKLM\SOFTWARE\Autodesk\Revit\<year>\REVIT-xx:xxxx → InstallationLocation ──
            using (var yearKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\Revit\{version}"))
            {
                foreach (var pKey in yearKey?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var pk = yearKey.OpenSubKey(pKey);
                    var location = pk?.GetValue("InstallationLocation") as string;
                    if (string.IsNullOrEmpty(location)) continue;
                    // A stale InstallationLocation left after uninstall is skipped.
                    var exe = Path.Combine(location.TrimEnd('\\', '/'), "Revit.exe");
                    if (File.Exists(exe)) return exe;
                }
            }

            // ── Fallback: default install folder ──
            var defaultExe = Path.Combine(@"C:\Program Files\Autodesk", $"Revit {version}", "Revit.exe");
            return File.Exists(defaultExe) ? defaultExe : null;
        }
    }
}
