/*
 * Finds installed acad.exe copies in two passes that share one result list and one
 * case-insensitive set of paths already taken. The first pass reads every product subkey under
 * both the native and the 32-bit-view AutoCAD registry roots and keeps those whose Location folder
 * holds acad.exe. The second pass probes fixed default install folders for the years 2015 to 2026
 * under both Program Files roots. Registry hits are added first, so a folder found both ways keeps
 * its registry display name. The list is finally sorted by display name, descending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace CombinedPrintScheduler
{
    /// <summary>
    /// מאתר את כל גרסאות acad.exe המותקנות על המחשב.
    /// סדר עדיפות: Registry (HKLM, כולל WOW6432Node) → נתיבי ברירת מחדל.
    /// </summary>
    public static class AutoCADPathDetector
    {
        /// <summary>
        /// מחזיר רשימת (displayName, acadExePath, installFolder) לכל מה שמותקן,
        /// ממוינת בסדר יורד לפי שם התצוגה.
        /// </summary>
        public static List<(string Display, string Path, string Folder)> GetAllInstalled()
        {
            var results = new List<(string, string, string)>();
            // Because the set ignores case, C:\X\acad.exe and c:\x\ACAD.EXE count as one path, and
            // Add returning false skips the repeat in either pass.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // ── Registry: HKLM\SOFTWARE\Autodesk\AutoCAD + HKLM\SOFTWARE\WOW6432Node\Autodesk\AutoCAD ──
            var roots = new[]
            {
                @"SOFTWARE\Autodesk\AutoCAD",
                @"SOFTWARE\WOW6432Node\Autodesk\AutoCAD"
            };

            foreach (var rootPath in roots)
            {
                // A root that does not exist on this machine opens as null and is skipped instead
                // of stopping the scan.
                using var root = Registry.LocalMachine.OpenSubKey(rootPath);
                if (root == null) continue;

                foreach (var vKey in root.GetSubKeyNames())   // R26.0, R25.0 ...
                {
                    using var vk = root.OpenSubKey(vKey);
                    if (vk == null) continue;

                    foreach (var pKey in vk.GetSubKeyNames())  // ACAD-5201:409 ...
                    {
                        using var pk = vk.OpenSubKey(pKey);
                        if (pk == null) continue;

                        var location = pk.GetValue("Location") as string;
                        if (string.IsNullOrEmpty(location)) continue;

                        // Trailing separators are trimmed before combining, and the same trimmed
                        // text is stored as Folder, so C:\AC\ and C:\AC give one exe path and one
                        // folder.
                        var exe = Path.Combine(location.TrimEnd('\\', '/'), "acad.exe");
                        if (!File.Exists(exe) || !seenPaths.Add(exe)) continue;

                        var product  = pk.GetValue("ProductName") as string ?? "";
                        // The version subkey name feeds the fallback title used when ProductName
                        // is blank: R25.0 gives AutoCAD 2024, and an unlisted R27.0 gives AutoCAD
                        // R27.0.
                        var year     = GetYearFromRVersion(vKey);
                        var display  = string.IsNullOrWhiteSpace(product)
                                         ? $"AutoCAD {year}"
                                         : product;

                        results.Add((display, exe, location.TrimEnd('\\', '/')));
                    }
                }
            }

            // ── Fallback: נתיבי ברירת מחדל (2015–2026) ──
            var baseDirs = new[]
            {
                @"C:\Program Files\Autodesk",
                @"C:\Program Files (x86)\Autodesk"
            };

            for (int yr = 2015; yr <= 2026; yr++)
            {
                foreach (var baseDir in baseDirs)
                {
                    var exe = Path.Combine(baseDir, $"AutoCAD {yr}", "acad.exe");
                    // Path.GetDirectoryName yields the base folder plus AutoCAD and the year, the
                    // same shape as the Folder stored for registry hits.
                    if (File.Exists(exe) && seenPaths.Add(exe))
                        results.Add(($"AutoCAD {yr}", exe, Path.GetDirectoryName(exe)!));
                }
            }

            // ── מיון יורד לפי שם התצוגה ──
            results.Sort((a, b) =>
                string.Compare(b.Item1, a.Item1, StringComparison.OrdinalIgnoreCase));

            // The ordering is ordinal on display text, so AutoCAD 2026 precedes AutoCAD 2025,
            // while registry product names sort by their own text rather than by year.
            return results;
        }

        // ── עזר: R26.0 → "2026" ──
        private static string GetYearFromRVersion(string rVersion)
        {
            // Linear scan with a case-insensitive compare, so r26.0 also maps to 2026; a name
            // matching no entry falls through unchanged.
            foreach (var (r, y) in VersionMap)
                if (r.Equals(rVersion, StringComparison.OrdinalIgnoreCase))
                    return y;
            return rVersion; // אם לא מוכר – מחזיר כמו שהוא
        }

        /// <summary>
        /// Each entry must match the whole version subkey name, so R25.1 and R25.0 map to different
        /// years.
        /// </summary>
        private static readonly (string r, string year)[] VersionMap =
        {
            ("R26.0", "2026"), ("R25.1", "2025"), ("R25.0", "2024"),
            ("R24.2", "2023"), ("R24.1", "2022"), ("R24.0", "2021"),
            ("R23.1", "2020"), ("R23.0", "2019"), ("R22.0", "2018"),
            ("R21.0", "2017"), ("R20.1", "2016"), ("R20.0", "2015"),
        };
    }
}
