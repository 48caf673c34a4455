/*
 * Checks three parts of localization: LanguageManager.Apply switching the UI culture and the
 * strings Resources returns, Save and GetSaved round-tripping a language code under the
 * application-data folder, and the English and Hebrew resource sets staying in step. Apply changes
 * process-wide state, so parallel test runs are turned off for the whole assembly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CombinedPrintScheduler.Localization;
using CombinedPrintScheduler.Properties;
using Xunit;

// The language and the licence state are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CombinedPrintScheduler.Tests
{
    public class LanguageManagerTests
    {
        /// <summary>
        /// Matches any character in the Unicode Hebrew block, so a single Hebrew letter makes the
        /// text count as Hebrew.
        /// </summary>
        private static bool IsHebrew(string text) => Regex.IsMatch(text, @"\p{IsHebrew}");

        [Fact]
        public void Apply_SwitchesTheResourcesBetweenHebrewAndEnglish()
        {
            LanguageManager.Apply("he");
            Assert.True(IsHebrew(Resources.Status_Ready));

            LanguageManager.Apply("en");
            Assert.False(IsHebrew(Resources.Status_Ready));
            // The generated Resources properties follow CurrentUICulture when no culture is set on
            // them, which is why Apply must change it.
            Assert.Equal("en", CultureInfo.CurrentUICulture.Name);
        }

        [Fact]
        public void Save_KeepsTheCodeAndAnUnsupportedOneFallsBackToEnglish()
        {
            // On Linux the application-data folder follows XDG_CONFIG_HOME.
            var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A fresh empty folder has no saved file yet, so GetSaved must fall back to en.
            var temp = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", temp);
            try
            {
                Assert.Equal("en", LanguageManager.GetSaved());

                LanguageManager.Save("he");
                Assert.Equal("he", LanguageManager.GetSaved());

                // The test expects a stored fr to come back as en, so GetSaved has to fall back on
                // any unsupported code, not only on a missing file.
                LanguageManager.Save("fr");
                Assert.Equal("en", LanguageManager.GetSaved());
            }
            finally
            {
                // Restoring the variable in finally stops later tests in the same process from
                // reading settings from a deleted folder.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void EveryResourceHasTextInBothLanguagesWithTheSamePlaceholders()
        {
            // The generated class exposes each string as an internal static property, hence
            // NonPublic; the ResourceManager and Culture properties are not strings and are
            // filtered out.
            var names = typeof(Resources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).ToList();
            // tryParents false stops the Hebrew set from quietly falling back to English for a
            // missing key.
            var english = Resources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false);
            var hebrew = Resources.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo("he"), true, false);
            // Collects the distinct format indexes, so "{1} of {0}, {0}" gives 0,1; order and
            // repetition may differ between the languages, but the set of indexes may not.
            string Placeholders(string text) => string.Join(",",
                Regex.Matches(text, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().OrderBy(i => i));

            // Pins the number of strings, so adding or removing one makes this test fail until the
            // count is updated.
            Assert.Equal(192, names.Count);
            foreach (var name in names)
            {
                var en = english.GetString(name);
                var he = hebrew.GetString(name);
                Assert.False(string.IsNullOrWhiteSpace(en), name);
                Assert.False(string.IsNullOrWhiteSpace(he), name);
                Assert.True(Placeholders(en) == Placeholders(he), name);
            }
        }
    }
}
