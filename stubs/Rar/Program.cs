// Stand-in for Rar.exe, RAR's command-line archiver: "x -o+ ARCHIVE DEST" extracts ARCHIVE over DEST,
// handing on to bsdtar (Debian's libarchive-tools), which reads RAR and zip archives.
using System.Diagnostics;

namespace Rar
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4 || args[0] != "x" || args[1] != "-o+")
                return 1;
            Process bsdtar = Process.Start(new ProcessStartInfo("bsdtar")
            {
                UseShellExecute = false,
                Arguments = "-x -f \"" + args[2].Replace('\\', '/') + "\" -C \"" + args[3].Replace('\\', '/') + "\"",
            });
            bsdtar.WaitForExit();
            return bsdtar.ExitCode;
        }
    }
}
