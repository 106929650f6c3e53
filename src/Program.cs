/*
 * Picks a patcher by the first argument, passes it the remaining arguments by position and prints
 * what it returns; the exit code is 0 after a finished command and 1 for an unknown command or any
 * exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

// The start: dispatches a command line to the patchers and prints what they return.
internal static class Program
{
    public static int Main(string[] a)
    {
        try
        {
            string note;
            // An empty argument list selects the empty string, which matches no case and falls
            // through to the usage text.
            switch (a.Length > 0 ? a[0] : "")
            {
                case "ovl": return CobraOvl.TestMain(a.Skip(1).ToArray());
                // a[2] is read into memory as the translation blob, while a[1] and a[3] are passed
                // on as paths.
                case "unity": UnityTable.Build(a[1], File.ReadAllBytes(a[2]), a[3], out note); Console.WriteLine(note); return 0;
                case "usm": Console.WriteLine(UsmMod.Build(a[1], File.ReadAllBytes(a[2]), a[3], out note) + " " + note); return 0;
                case "zip":
                    using (ZipArchive pkg = ZipFile.OpenRead(a[2]))
                    {
                        int skipped;
                        note = ZipMod.Apply(a[1], a[3], pkg.Entries.ToList(), Path.GetFullPath(a[4]), out skipped);
                        Console.WriteLine(note + " " + skipped);
                    }
                    return 0;
                case "restore": ZipMod.Restore(a[1], a[2]); return 0;
                case "cleanup": ZipMod.CleanupBackup(a[1]); return 0;
                case "json": Console.WriteLine(ZipMod.SetJsonString(Path.GetFullPath(a[1]), a[2], a[3], Path.GetFullPath(a[4]))); return 0;
                case "unjson": ZipMod.RestoreJsonString(a[1]); return 0;
            }
            Console.Error.WriteLine("usage: Tarib ovl|unity|usm|zip|restore|cleanup|json|unjson <args> (see README.md)");
            return 1;
        }
        catch (Exception e)
        {
            // A missing argument raises IndexOutOfRangeException when a case indexes a[], so it
            // ends here with its message and exit code 1 rather than the usage text.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
