/*
 * Two immutable path wrappers for drawing and model files that display only the file name, taken
 * from the path on each read, so C:\Jobs\A.dwg shows as A.dwg.
 */
using System.IO;
using System.Windows;

namespace CombinedPrintScheduler
{
    public class DwgFileEntry
    {
        public string FullPath { get; }
        public string Name     => Path.GetFileName(FullPath);
        public DwgFileEntry(string path) { FullPath = path; }
        public override string ToString() => Name;
    }

    public class RvtFileEntry
    {
        public string FullPath { get; }
        public string Name     => Path.GetFileName(FullPath);
        public RvtFileEntry(string path) { FullPath = path; }
        public override string ToString() => Name;
    }
}
