using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace CombinedPrintScheduler.Localization
{
    /// <summary>
    /// Keeps the chosen UI language across starts and applies it to the resources and windows.
    /// </summary>
    public static class LanguageManager
    {
        /// <summary>Language codes with the name shown for each in the language menu.</summary>
        public static readonly (string Code, string Display)[] Supported =
        {
            ("en", "English"),
            ("he", "עברית"),
        };

        private const string DefaultCode = "en";

        /// <summary>One-line file holding the saved code, under the user's application data.</summary>
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CombinedPrintScheduler", "language.txt");

        /// <summary>
        /// The saved code, or English when nothing was saved or the saved code is not supported.
        /// </summary>
        public static string GetSaved()
        {
            try
            {
                var code = File.ReadAllText(SettingsPath).Trim();
                if (Supported.Any(s => s.Code.Equals(code, StringComparison.OrdinalIgnoreCase)))
                    return code.ToLowerInvariant();
            }
            catch (IOException) { /* nothing saved yet */ }
            return DefaultCode;
        }

        public static void Save(string code)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, code);
        }

        /// <summary>
        /// Makes the UI thread, threads started later and the string resources use the language.
        /// </summary>
        public static void Apply(string code)
        {
            var culture = CultureInfo.GetCultureInfo(code);
            Thread.CurrentThread.CurrentUICulture   = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Properties.Resources.Culture             = culture;
        }

        /// <summary>
        /// RightToLeft for a right-to-left language (the given code, else the saved one).
        /// </summary>
        public static FlowDirection GetFlowDirection(string? code = null)
        {
            var culture = CultureInfo.GetCultureInfo(code ?? GetSaved());
            return culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
    }
}
