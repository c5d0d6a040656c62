using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Starts the stand-in update service once for the tests that use it; they publish into its site.
public class UpdateService : IDisposable {
    /// <summary>
    /// Four folders above the test output folder, from which the stubs folder is found.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public readonly string Site = CoreTests.NewFolder();
    readonly int pid;
    /// <summary>
    /// Run waits for serve to exit, so serve has to leave the server running and print its process
    /// id, which Dispose kills.
    /// </summary>
    public UpdateService() { pid = int.Parse(Run(Path.Combine(Repo, "stubs", "update-server", "serve"), "\"" + Site + "\"").Trim()); }
    public void Dispose() { Run("kill", pid.ToString()); }

    public static string Run(string program, string arguments) {
        // All output is read before WaitForExit, so a full pipe cannot block the child; any
        // nonzero exit fails the test.
        using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            Assert.True(p.ExitCode == 0, program + " failed");
            return output;
        }
    }

    public string Client() { string client = CoreTests.NewFolder(); Run(Path.Combine(Repo, "stubs", "make-client"), "\"" + client + "\""); return client; }
}

/// <summary>
/// One UpdateService is created before the first test of the "update service" collection and
/// disposed after the last.
/// </summary>
[CollectionDefinition("update service")] public class UpdateServiceCollection : ICollectionFixture<UpdateService> {}

[Collection("update service")]
public class EndToEndTests {
    readonly UpdateService service;
    public EndToEndTests(UpdateService service) { this.service = service; }

    // A game folder holding the updater and its config, optionally with the client already in it.
    static string Game(string installedClient) {
        string game = CoreTests.NewFolder();
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ascension.exe"), Path.Combine(game, "Ascension.exe"));
        File.Copy(Path.Combine(UpdateService.Repo, "stubs", "update-server", "Ascension.exe.config"), Path.Combine(game, "Ascension.exe.config"));
        // Copying "CLIENT/." places the client's contents, hidden entries included, directly in
        // the game folder.
        if (installedClient != null) UpdateService.Run("cp", "-r \"" + installedClient + "/.\" \"" + game + "\"");
        return game;
    }

    // Runs the updater as users do (the display comes from xvfb-run); returns the error log, or null
    // when the window closed by itself.
    static string Updater(string game) {
        string log = Path.Combine(game, ".ascension", "Updater-error.log");
        // A log left from an earlier run would otherwise end the wait below at once.
        File.Delete(log);
        using (Process p = Process.Start(new ProcessStartInfo("mono", "Ascension.exe") { WorkingDirectory = game, UseShellExecute = false })) {
            // Polls every 100 ms for up to 900 rounds, about 90 seconds, until the updater exits
            // or logs an error.
            for (int i = 0; i < 900 && !p.HasExited && !File.Exists(log); i++) Thread.Sleep(100);
            bool closed = p.HasExited;
            // With an error the window stays open, so the process is killed after half a second
            // for the log to finish.
            if (!closed) { Thread.Sleep(500); p.Kill(); p.WaitForExit(); }
            Assert.True(File.Exists(log) || closed && p.ExitCode == 0, "the updater neither finished nor logged an error");
            return File.Exists(log) ? File.ReadAllText(log) : null;
        }
    }

    [Fact]
    public void InstallsTheFullClientAndStartsTheGame() {
        string client = service.Client(), game = Game(null);
        Publisher.Publish(client, service.Site, 1);
        Assert.Null(Updater(game));
        // The suffix keeps its leading separator, so game plus it is the same relative path in the
        // game folder.
        foreach (string f in Directory.GetFiles(client, "*", SearchOption.AllDirectories)) Assert.Equal(File.ReadAllText(f), File.ReadAllText(game + f.Substring(client.Length)));
        Assert.Equal("1", File.ReadAllText(Path.Combine(game, ".ascension", "revision.txt")));
        // After a clean install only these three entries remain in .ascension; anything left over
        // from the download fails the test.
        Assert.Equal(new[] { "UNRAR-LICENSE.txt", "UnRAR.exe", "revision.txt" }, Directory.GetFileSystemEntries(Path.Combine(game, ".ascension")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(game, "Ascension.Connection.exe")));
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(game, "system", "L2.started")); i++) Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(game, "system", "L2.started")));
    }

    [Fact]
    public void UpdatesChangedAndAddedFiles() {
        string client = service.Client(), game = Game(client);
        // The client is changed after it was copied into the game, so revision 2 differs only by
        // one changed file and one new file.
        File.WriteAllText(Path.Combine(client, "system", "Part1.u"), "changed");
        File.WriteAllText(Path.Combine(client, "Textures", "New.utx"), "added");
        Publisher.Publish(client, service.Site, 2);
        Assert.Null(Updater(game));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(game, "system", "Part1.u")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(game, "Textures", "New.utx")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(game, ".ascension", "revision.txt")));
    }

    [Fact]
    public void KeepsTheDownloadWhileTheGameRuns() {
        string client = service.Client(), game = Game(client), part = Path.Combine(game, "system", "Part2.u");
        File.WriteAllText(Path.Combine(client, "system", "Part2.u"), "changed");
        Publisher.Publish(client, service.Site, 3);
        // A copy of sleep runs for 60 seconds as system/L2 in the game folder. Meanwhile the test
        // expects the updater to log ReadyToInstallException and leave Part2.u as make-client
        // wrote it; once it is killed, a second run installs.
        File.Copy("/bin/sleep", Path.Combine(game, "system", "L2"));
        using (Process game2 = Process.Start(new ProcessStartInfo(Path.Combine(game, "system", "L2"), "60") { UseShellExecute = false })) {
            Assert.Contains("ReadyToInstallException", Updater(game));
            Assert.Equal("stand-in script 2\n", File.ReadAllText(part));
            game2.Kill(); game2.WaitForExit();
        }
        Assert.Null(Updater(game));
        Assert.Equal("changed", File.ReadAllText(part));
    }

    [Fact]
    public void DownloadResumesAndRefusesAWrongHash() {
        Publisher.Publish(service.Client(), service.Site, 1);
        string archive = Path.Combine(service.Site, "downloads", "ZenvaVik-Ascension.rar"), part = Path.Combine(CoreTests.NewFolder(), "full-client.rar.part");
        byte[] whole = File.ReadAllBytes(archive);
        // Leaves the first third of the archive as a partial download; for a 3000-byte archive
        // that is 1000 bytes, and the download is expected to fetch the rest.
        File.WriteAllBytes(part, whole.Take(whole.Length / 3).ToArray());
        UpdateCore.Download(UpdateCore.Origin + "downloads/ZenvaVik-Ascension.rar", part, whole.Length, UpdateCore.Hash(archive), (d, t) => {}, CancellationToken.None);
        Assert.Equal(whole, File.ReadAllBytes(part));
        File.WriteAllBytes(part, whole.Take(whole.Length / 3).ToArray());
        // With a hash unlike the archive's, the finished file fails its check and the partial file
        // is expected to be deleted.
        var e = Assert.Throws<UpdateException>(() => UpdateCore.Download(UpdateCore.Origin + "downloads/ZenvaVik-Ascension.rar", part, whole.Length, new string('0', 64), (d, t) => {}, CancellationToken.None));
        Assert.Equal("File verification failed. Please retry the download.", e.Message);
        Assert.False(File.Exists(part));
    }

    [Fact]
    public void StaysOpenWithTheErrorWhenTheServiceFails() {
        // Without a manifest the service request fails, and the updater is expected to stay open
        // and log a WebException.
        File.Delete(Path.Combine(service.Site, "downloads", "ascension-updates", "manifest.json"));
        Assert.Contains("WebException", Updater(Game(null)));
    }
}
