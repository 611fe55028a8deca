// Stand-in for the vendor's updater FruitSyncUpd.exe: FruitSync moves it out of update\ into its
// program folder, starts it and stops; this copies the downloaded files of update\, subfolders too,
// into the program folder.
using System;
using System.IO;

namespace FruitSyncUpd
{
    static class Program
    {
        static void Main()
        {
            // FruitSync starts it by a path with backslashes, which Mono's BaseDirectory doesn't split.
            string programdir = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
            string updatedir = Path.Combine(programdir, "update");
            foreach (var fajl in Directory.GetFiles(updatedir, "*", SearchOption.AllDirectories))
            {
                string nev = fajl.Substring(updatedir.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(programdir, nev)));
                File.Copy(fajl, Path.Combine(programdir, nev), true);
                Console.WriteLine("FruitSyncUpd: copied " + nev);
            }
        }
    }
}
