/*
 * Carries an export outcome: a success flag, an optional error, layout names, the files written
 * and warnings, with every list starting empty.
 */
using System.Collections.Generic;

namespace CombinedPrintScheduler
{
    public class AcadExportResult
    {
        public bool Success;
        public string? Error;
        public List<string> Layouts = new();
        public List<string> ExportedFiles = new();
        public List<string> Warnings = new();
    }
}
