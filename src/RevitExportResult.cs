/*
 * Holds an export outcome: a success flag, error text, and sheet, exported-file and warning lists,
 * each starting empty rather than null.
 */
using System.Collections.Generic;

namespace CombinedPrintScheduler
{
    public class RevitExportResult
    {
        public bool          Success;
        public string        Error;
        public List<string>  Sheets = new List<string>();
        public List<string>  ExportedFiles = new List<string>();
        public List<string>  Warnings = new List<string>();
    }
}
