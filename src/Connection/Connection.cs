using System.Diagnostics;
using System.IO;

// Started by the updater from the game folder once the client is current: starts the game client
// system/L2.exe with the system folder as its working folder, then exits.
public static class Connection {
    public static void Main() {
        string system = Path.Combine(Path.GetDirectoryName(typeof(Connection).Assembly.Location), "system");
        Process.Start(new ProcessStartInfo(Path.Combine(system, "L2.exe")) { WorkingDirectory = system, UseShellExecute = false });
    }
}
