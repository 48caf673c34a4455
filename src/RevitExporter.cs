using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CombinedPrintScheduler
{
    /// <summary>
    /// Exports every sheet of a Revit model to its own PDF by having Revit.exe replay a journal
    /// (Revit 2022 and later, whose own PDF export it uses).
    /// </summary>
    public static class RevitExporter
    {
        /// <summary>
        /// The pattern with {SheetNumber}, {SheetName} and {Date} filled in, cleaned for Windows,
        /// with ".pdf", inside folder.
        /// </summary>
        public static string BuildOutputPath(string folder, string pattern,
            string sheetNumber, string sheetName, string date)
            => AutoCADExporter.BuildPath(folder, pattern,
                ("{SheetNumber}", sheetNumber), ("{SheetName}", sheetName), ("{Date}", date));

        /// <summary>
        /// Exports each sheet of rvtPath and moves its PDF to BuildOutputPath(outFolder, ...).
        /// Problems end up in Error; only cancelling throws (OperationCanceledException).
        /// </summary>
        public static async Task<RevitExportResult> ExportAllAsync(string rvtExe, string rvtPath,
            string year, string outFolder, string pattern, string date,
            IProgress<string> log, IProgress<double> percent, CancellationToken ct)
        {
            var result = new RevitExportResult();
            if (string.IsNullOrEmpty(rvtExe) || !File.Exists(rvtExe))
            {
                result.Error = $"Revit.exe not found: {rvtExe}";
                return result;
            }
            if (!File.Exists(rvtPath))
            {
                result.Error = $"Model file not found: {rvtPath}";
                return result;
            }

            var work = AutoCADExporter.NewWorkFolder();
            try
            {
                // ── Step 1: Revit replays the journal: open, export all sheets, exit ──
                var journal = Path.Combine(work, "export_journal.txt");
                File.WriteAllText(journal, BuildJournal(rvtPath, work, year));
                log?.Report($"Starting Revit {year} to export the sheets...");
                percent?.Report(0);
                var (code, last) = await AutoCADExporter.RunProcessAsync(rvtExe, $"\"{journal}\"", ct);

                var pdfs = Directory.GetFiles(work, "*.pdf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                if (pdfs.Count == 0)
                {
                    result.Error = code != 0
                        ? $"Revit ended with exit code {code} before exporting any sheet. {last}".Trim()
                        : "No sheet was exported (the model may have no sheets).";
                    return result;
                }
                log?.Report($"Revit exported {pdfs.Count} sheets.");
                percent?.Report(50);

                // ── Step 2: move each PDF to its name from the pattern ──
                Directory.CreateDirectory(outFolder);
                for (int i = 0; i < pdfs.Count; i++)
                {
                    // "<number> - <name>.pdf", split at the first " - ".
                    var baseName = Path.GetFileNameWithoutExtension(pdfs[i]);
                    var cut = baseName.IndexOf(" - ", StringComparison.Ordinal);
                    var number = cut < 0 ? baseName : baseName.Substring(0, cut);
                    var name = cut < 0 ? "" : baseName.Substring(cut + 3);
                    var target = BuildOutputPath(outFolder, pattern, number, name, date);
                    File.Move(pdfs[i], target, true);
                    result.Sheets.Add($"{number} - {name}");
                    result.ExportedFiles.Add(target);
                    percent?.Report(50 + 50.0 * (i + 1) / pdfs.Count);
                }
                result.Success = true;
                log?.Report($"Saved {result.ExportedFiles.Count} sheets to {outFolder}");
                return result;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result.Success = false;
                result.Error = $"Revit export failed: {ex.Message}";
                return result;
            }
            finally
            {
                AutoCADExporter.DeleteWorkFolder(work);
            }
        }

        // ── Journal: open the model, PDF-export all sheets one file each, quit without saving ──
        private static string BuildJournal(string rvtPath, string exportFolder, string year) =>
$@"' Revit {year} journal written by CombinedPrintScheduler
' 0:< 'C {DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture)};
Dim Jrn
Set Jrn = CrsJournalScript
Jrn.Directive ""DebugMode"", ""PerformAutomaticActionInErrorDialog"", 1
Jrn.Directive ""DebugMode"", ""PermissiveJournal"", 1
Jrn.Command ""Ribbon"" , ""Open an existing project , ID_REVIT_FILE_OPEN""
Jrn.Data ""FileOpenSubDialog"" , ""AuditCheckBox"", ""False""
Jrn.Data ""File Name"" , ""IDOK"", ""{rvtPath}""
Jrn.Data ""WorksetConfig"" , ""Custom"", 0
Jrn.Command ""Ribbon"" , ""Export to PDF , ID_EXPORT_PDF""
Jrn.Data ""Export PDF Range"" , ""All Sheets""
Jrn.Data ""Export PDF Combine"" , ""False""
Jrn.Data ""Export PDF Naming Rule"" , ""<Sheet Number> - <Sheet Name>""
Jrn.Data ""Export PDF Folder"" , ""{exportFolder}""
Jrn.Data ""Export File Answer"" , ""IDOK""
Jrn.Command ""SystemMenu"" , ""Quit the application; prompts to save projects , ID_APP_EXIT""
Jrn.Data ""TaskDialogResult"" , ""Do you want to save changes to {Path.GetFileNameWithoutExtension(rvtPath)}?"", ""No"", ""IDNO""
";
    }
}
