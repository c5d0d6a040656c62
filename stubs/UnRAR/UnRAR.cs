// Stand-in for UnRAR.exe, which the updater extracts and runs: it takes the two command forms the
// updater uses and hands the work to bsdtar (Debian libarchive-tools), which reads RAR archives.
//   lb -p- ARCHIVE                  lists one entry path per line
//   x -y -o+ -p- -idp ARCHIVE DEST  extracts with full paths into DEST, overwriting, and prints a
//                                   line for each entry as it is extracted
using System;
using System.Diagnostics;

public static class UnRAR {
    public static int Main(string[] a) {
        string arguments;
        if (a.Length == 3 && a[0] == "lb" && a[1] == "-p-") arguments = "-tf \"" + a[2] + "\"";
        else if (a.Length == 7 && a[0] == "x" && string.Join(" ", a, 1, 4) == "-y -o+ -p- -idp") arguments = "-xvf \"" + a[5] + "\" -C \"" + a[6] + "\"";
        else { Console.Error.WriteLine("usage: UnRAR lb -p- ARCHIVE | UnRAR x -y -o+ -p- -idp ARCHIVE DEST"); return 7; }
        // setpriv ends bsdtar with this process, so killing the stand-in stops the extraction as it
        // stops unrar.
        using (Process p = Process.Start(new ProcessStartInfo("setpriv", "--pdeathsig KILL bsdtar " + arguments) { UseShellExecute = false, RedirectStandardError = a[0] == "x" })) {
            // bsdtar -v ends its "x NAME" line on standard error once the entry is written.
            if (a[0] == "x") for (string line; (line = p.StandardError.ReadLine()) != null; ) if (line.StartsWith("x ")) Console.WriteLine("Extracting  " + line.Substring(2) + "  OK"); else Console.Error.WriteLine(line);
            p.WaitForExit(); return p.ExitCode;
        }
    }
}
