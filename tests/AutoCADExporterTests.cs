/*
 * Runs AutoCADExporter.ExportAllAsync end to end inside a temp folder that belongs to one test
 * instance. The constructor makes the folder and an empty acad.exe, and each test may copy the
 * console executable in beside it. The test then writes a .dwg whose lines it expects back as
 * layout names, and checks the result and the PDFs on disk. xUnit builds a new instance for every
 * test, so no folder is shared, and Dispose removes each one.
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
    /// AutoCADExporter against the Core Console stand-in (stubs/accoreconsole), put beside a
    /// dummy acad.exe in a temp folder.
    /// </summary>
    public class AutoCADExporterTests : IDisposable
    {
        /// <summary>
        /// A GUID in N format (32 hex digits, no dashes) keeps separate runs and leftover folders
        /// in the shared temp directory from colliding.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "AcadExporterTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _acadExe;

        public AutoCADExporterTests()
        {
            Directory.CreateDirectory(_dir);
            // acad.exe only has to exist, so it is written empty; the console is looked for in
            // this same folder, which MissingCoreConsole_GivesError checks by leaving it out.
            _acadExe = Path.Combine(_dir, "acad.exe");
            File.WriteAllText(_acadExe, "");
        }

        /// <summary>
        /// The recursive delete removes the copied console, the drawing and every exported PDF
        /// together.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Call this before Export in any test that expects success, and only once per test,
        /// because File.Copy throws if the target already exists.
        /// </summary>
        private void AddConsole()
        {
            // File.Copy keeps the stand-in's run bit.
            File.Copy(Path.Combine(StubsFolder.Path, "accoreconsole", "accoreconsole.exe"),
                Path.Combine(_dir, "accoreconsole.exe"));
        }

        /// <summary>
        /// The date argument is fixed at 20240315 so expected file names are stable, the Progress
        /// objects have no handlers, and the token is never cancelled.
        /// </summary>
        private Task<AcadExportResult> Export(string dwg, string outFolder, string pattern) =>
            AutoCADExporter.ExportAllAsync(_acadExe, dwg, outFolder, pattern, "20240315",
                new Progress<string>(), new Progress<double>(), CancellationToken.None);

        [Fact]
        public async Task TwoLayouts_GiveTwoPdfs_InNewSubfolder()
        {
            AddConsole();
            var dwg = Path.Combine(_dir, "Plan.dwg");
            File.WriteAllLines(dwg, new[] { "Layout1", "Layout2" });
            // The nested output folder does not exist yet, so the exporter has to create it.
            var outFolder = Path.Combine(_dir, "out", "Plan");

            // With Plan.dwg, layout Layout1 and date 20240315, the pattern
            // {DrawingName}-{LayoutName}-{Date} gives Plan-Layout1-20240315.pdf.
            var result = await Export(dwg, outFolder, "{DrawingName}-{LayoutName}-{Date}");

            // Passing result.Error as the message shows the exporter's reason when Success is
            // false.
            Assert.True(result.Success, result.Error);
            Assert.Equal(new[] { "Layout1", "Layout2" }, result.Layouts);
            Assert.True(File.Exists(Path.Combine(outFolder, "Plan-Layout1-20240315.pdf")));
            Assert.True(File.Exists(Path.Combine(outFolder, "Plan-Layout2-20240315.pdf")));
            Assert.Equal(2, result.ExportedFiles.Count);
        }

        [Fact]
        public async Task ForbiddenCharacterInLayout_BecomesUnderscore()
        {
            AddConsole();
            var dwg = Path.Combine(_dir, "Plan.dwg");
            // A colon cannot appear in a Windows file name, so Detail:A with {LayoutName}_{Date}
            // is expected to become Detail_A_20240315.pdf.
            File.WriteAllLines(dwg, new[] { "Detail:A" });
            var outFolder = Path.Combine(_dir, "out");

            var result = await Export(dwg, outFolder, "{LayoutName}_{Date}");

            Assert.True(result.Success, result.Error);
            // Assert.Single fails unless exactly one file was exported and returns it, so its full
            // path can be compared.
            Assert.Equal(Path.Combine(outFolder, "Detail_A_20240315.pdf"), Assert.Single(result.ExportedFiles));
            Assert.True(File.Exists(result.ExportedFiles[0]));
        }

        [Fact]
        public async Task Cancelling_EndsInOperationCanceled()
        {
            AddConsole();
            var dwg = Path.Combine(_dir, "Plan.dwg");
            File.WriteAllLines(dwg, new[] { "Layout1" });

            // The token is created already cancelled; ThrowsAnyAsync also accepts subclasses such
            // as TaskCanceledException, so the test does not depend on which one is thrown.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                AutoCADExporter.ExportAllAsync(_acadExe, dwg, Path.Combine(_dir, "out"), "{LayoutName}", "20240315",
                    new Progress<string>(), new Progress<double>(), new CancellationToken(true)));
        }

        [Fact]
        public async Task MissingCoreConsole_GivesError()
        {
            // AddConsole is skipped, so only acad.exe is in the folder and the error has to name
            // accoreconsole.exe.
            var dwg = Path.Combine(_dir, "Plan.dwg");
            File.WriteAllLines(dwg, new[] { "Layout1" });

            var result = await Export(dwg, Path.Combine(_dir, "out"), "{LayoutName}");

            Assert.False(result.Success);
            Assert.Contains("accoreconsole.exe", result.Error);
        }
    }

    /// <summary>The repository's stubs folder, found by walking up from the test assembly.</summary>
    internal static class StubsFolder
    {
        public static string Path
        {
            get
            {
                // Starts at the folder of the test binaries and climbs parents until one holds a
                // stubs directory; if none does, dir ends null and the result is the relative path
                // stubs.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return System.IO.Path.Combine(dir?.FullName ?? "", "stubs");
            }
        }
    }
}
