// Stand-in for the game client system/L2.exe: when started it writes L2.started into its working
// folder, so a run can see that the game was started, and exits.
public static class L2 {
    public static void Main() { System.IO.File.WriteAllText("L2.started", System.DateTime.UtcNow.ToString("s")); }
}
