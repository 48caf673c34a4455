/*
 * Runs RevitExporter.ExportAllAsync against the Revit.exe in the repository's stubs folder. The
 * model file holds tab-separated lines of a sheet number and a sheet name. Each test instance
 * works in its own temp folder, created by the constructor and deleted by Dispose, and checks both
 * the returned result and the PDFs written.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CombinedPrintScheduler;
using Xunit;

namespace CombinedPrintScheduler.Tests
{
    /// <summary>
    /// RevitExporter against the Revit stand-in (stubs/revit/Revit.exe). RevitPathDetector reads
    /// the registry and Windows folders, which are not here, so it has no test.
    /// </summary>
    public class RevitExporterTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "RevitExporterTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The executable is used in place from the stubs folder and is not copied.
        /// </summary>
        private readonly string _revitExe = Path.Combine(StubsFolder.Path, "revit", "Revit.exe");

        public RevitExporterTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private Task<RevitExportResult> Export(string rvt, string outFolder) =>
            RevitExporter.ExportAllAsync(_revitExe, rvt, "2024", outFolder, "{SheetNumber}_{SheetName}_{Date}",
                "20240315", new Progress<string>(), new Progress<double>(), CancellationToken.None);

        [Fact]
        public async Task TwoSheets_GiveTwoPdfs()
        {
            var rvt = Path.Combine(_dir, "Tower.rvt");
            File.WriteAllLines(rvt, new[] { "A101\tGround Floor", "A102\tSection 1/2" });
            var outFolder = Path.Combine(_dir, "out");

            var result = await Export(rvt, outFolder);

            Assert.True(result.Success, result.Error);
            // A102 shows both rules: a listed sheet joins number and name with a spaced dash, and
            // the slash is replaced by an underscore both in that name and in the PDF name.
            Assert.Equal(new[] { "A101 - Ground Floor", "A102 - Section 1_2" }, result.Sheets);
            Assert.True(File.Exists(Path.Combine(outFolder, "A101_Ground Floor_20240315.pdf")));
            Assert.True(File.Exists(Path.Combine(outFolder, "A102_Section 1_2_20240315.pdf")));
            Assert.Equal(2, result.ExportedFiles.Count);
        }

        [Fact]
        public async Task ModelWithoutSheets_GivesError()
        {
            var rvt = Path.Combine(_dir, "Empty.rvt");
            // An empty model has no sheet lines; only a non-empty error is required, not any
            // particular wording.
            File.WriteAllText(rvt, "");

            var result = await Export(rvt, Path.Combine(_dir, "out"));

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Error));
        }

        [Fact]
        public async Task MissingModel_GivesError()
        {
            var result = await Export(Path.Combine(_dir, "Missing.rvt"), Path.Combine(_dir, "out"));

            Assert.False(result.Success);
            // The error is expected to include the missing model's file name.
            Assert.Contains("Missing.rvt", result.Error);
        }
    }
}
