/*
 * Sums the byte size of a directory tree and deletes directory trees, swallowing IO errors so
 * callers get 0 or a silent no-op.
 */
using System.IO;
namespace GalteVex.V2.Core.Models;
public static class ManagedModelDisk
{
    public static long DirectoryBytes(string path)
    {
        try { if (!Directory.Exists(path)) return 0; long b=0;
            // A file whose length cannot be read is skipped, so the total may undercount.
            foreach (var f in Directory.EnumerateFiles(path,"*",System.IO.SearchOption.AllDirectories)) { try{ b+=new FileInfo(f).Length;}catch{} }
            return b; } catch { return 0; }
    }
    public static void DeleteDirectory(string path)
    { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch {} }
}
