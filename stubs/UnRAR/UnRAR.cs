// Stand-in for UnRAR.exe, which the updater extracts and runs: it takes the two command forms the
// updater uses and hands the work to bsdtar (Debian libarchive-tools), which reads RAR archives.
//   lb -p- ARCHIVE                  lists one entry path per line
//   x -y -o+ -p- -idq ARCHIVE DEST  extracts with full paths into DEST, overwriting
using System;
using System.Diagnostics;

public static class UnRAR {
    public static int Main(string[] a) {
        string arguments;
        if (a.Length == 3 && a[0] == "lb" && a[1] == "-p-") arguments = "-tf \"" + a[2] + "\"";
        else if (a.Length == 7 && a[0] == "x" && string.Join(" ", a, 1, 4) == "-y -o+ -p- -idq") arguments = "-xf \"" + a[5] + "\" -C \"" + a[6] + "\"";
        else { Console.Error.WriteLine("usage: UnRAR lb -p- ARCHIVE | UnRAR x -y -o+ -p- -idq ARCHIVE DEST"); return 7; }
        using (Process p = Process.Start(new ProcessStartInfo("bsdtar", arguments) { UseShellExecute = false })) { p.WaitForExit(); return p.ExitCode; }
    }
}
