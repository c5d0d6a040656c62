/*
 * Runs a game updater window that installs the client on first run, updates changed files, and
 * then starts a launcher. Main either checks a manifest file from the command line or opens one
 * window per installation folder, guarded by a named mutex. Run moves Execute onto a worker
 * thread, so every UI change goes through SetStatus. Execute reads the release manifest and calls
 * Install when L2.exe is missing or an earlier install was interrupted. It then compares each
 * listed file by size and hash, stages downloads and commits them before recording the revision.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public class UpdaterForm : Form {
    private static readonly Color Gold = Color.FromArgb(220, 194, 138);
    private static readonly Color Muted = Color.FromArgb(169, 180, 166);
    private readonly string root;
    /// <summary>
    /// Shared by the close handler, the download calls and the unrar loop, so one Cancel stops
    /// whichever step is running.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private Label status, detail, percent;
    private Panel fill;
    private Button action;
    /// <summary>
    /// Set while Run is active; it blocks a second concurrent Run and makes closing the window
    /// cancel instead of close.
    /// </summary>
    private bool working;
    /// <summary>
    /// Stays null until Execute reaches the data folder step, which is why the error log falls back
    /// to root.
    /// </summary>
    private string dataDir;

    public UpdaterForm() {
        // Trimming the trailing separator lets Install append exactly one separator for its path
        // prefix test.
        root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "ZenvaVik Ascension";
        ClientSize = new Size(780, 455);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(16, 24, 19);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        ForeColor = Color.FromArgb(237, 236, 229);
        Controls.Add(new Label { Text="ZENVAVIK", Location=new Point(36,29), Size=new Size(500,22), Font=new Font("Segoe UI",10,FontStyle.Bold), ForeColor=Gold });
        Controls.Add(new Label { Text="Ascension", Location=new Point(32,54), Size=new Size(650,70), Font=new Font("Georgia",39), ForeColor=Color.FromArgb(244,224,175) });
        Controls.Add(new Label { Text="Your next chapter is almost ready.", Location=new Point(38,132), Size=new Size(680,30), ForeColor=Muted, Font=new Font("Segoe UI",12) });
        var p = new Panel { Location=new Point(36,190), Size=new Size(708,169), BackColor=Color.FromArgb(25,35,28) };
        Controls.Add(p);
        p.Controls.Add(new Label { Text="CLIENT INSTALLATION && UPDATES", Location=new Point(22,19), Size=new Size(550,20), ForeColor=Gold, Font=new Font("Segoe UI",9,FontStyle.Bold) });
        status = new Label { Text="Checking for updates...", Location=new Point(22,49), Size=new Size(610,27), Font=new Font("Segoe UI",12) };
        p.Controls.Add(status);
        percent = new Label { Location=new Point(625,52), Size=new Size(61,22), ForeColor=Gold, TextAlign=ContentAlignment.MiddleRight };
        p.Controls.Add(percent);
        var bar = new Panel { Location=new Point(23,91), Size=new Size(662,6), BackColor=Color.FromArgb(58,67,54) };
        fill = new Panel { Location=new Point(0,0), Size=new Size(0,6), BackColor=Gold };
        bar.Controls.Add(fill); p.Controls.Add(bar);
        detail = new Label { Text="Connecting to the update service.", Location=new Point(22,113), Size=new Size(662,45), ForeColor=Muted, Font=new Font("Segoe UI",9) };
        p.Controls.Add(detail);
        Controls.Add(new Label { Text="The game starts automatically when your client is ready.", Location=new Point(37,377), Size=new Size(510,44), ForeColor=Muted, Font=new Font("Segoe UI",9) });
        action = new Button { Text="Please wait...", Location=new Point(572,376), Size=new Size(172,42), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(58,58,44), ForeColor=Gold, Enabled=false };
        action.FlatAppearance.BorderColor = Color.FromArgb(97,88,61);
        Controls.Add(action);
        action.Click += async (s, e) => await Run();
        // Both the first showing and each button click start Run; the working flag makes
        // overlapping triggers do nothing.
        Shown += async (s, e) => await Run();
        // Closing during work is refused and turned into a cancel request; Run calls Close itself
        // once the worker stops.
        FormClosing += (s, e) => { if (working) { cancellation.Cancel(); e.Cancel = true; SetStatus("Stopping...", "Waiting for the current operation to finish.", -1); } };
    }

    /// <summary>
    /// Posts the update to the UI thread because callers run on the worker thread. A negative
    /// progress keeps the bar and blanks the percentage; 50 gives a fill width of 50*662/100 = 331
    /// pixels.
    /// </summary>
    private void SetStatus(string text, string info, int progress) {
        if (IsDisposed) return;
        BeginInvoke((Action)(() => {
            status.Text = text; detail.Text = info;
            if (progress >= 0) { fill.Width = Math.Min(662, Math.Max(0, progress * 662 / 100)); percent.Text = progress + "%"; }
            else percent.Text = "";
        }));
    }
    /// <summary>
    /// Divides by 1048576, so 5242880 bytes shows as "5.0 MB".
    /// </summary>
    private string Bytes(long n) { return (n / 1048576.0).ToString("N1") + " MB"; }

    /// <summary>
    /// Checks the drive that holds the installation folder, not the drive of the data or temp
    /// folders.
    /// </summary>
    private void CheckFree(long required) {
        var d = new DriveInfo(Path.GetPathRoot(root));
        if (d.AvailableFreeSpace < required) throw new UpdateException("Not enough free disk space. Free up space in the installation drive and retry.");
    }

    /// <summary>
    /// In listing mode the whole standard output is returned for validation. In extract mode lines
    /// are drained one by one so cancellation can kill unrar between lines. Any nonzero exit code
    /// becomes an UpdateException.
    /// </summary>
    private string RunUnrar(string exe, string arguments, bool listing) {
        var info = new ProcessStartInfo(exe, arguments) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true };
        using (Process p = Process.Start(info)) {
            // Standard error is drained on another task so a full error pipe cannot stall the
            // process while standard output is read.
            Task<string> errorTask = Task.Run(() => p.StandardError.ReadToEnd());
            string output = listing ? p.StandardOutput.ReadToEnd() : "";
            if (!listing) { while (p.StandardOutput.ReadLine() != null) { if (cancellation.IsCancellationRequested) { try { p.Kill(); } catch {} cancellation.Token.ThrowIfCancellationRequested(); } } }
            p.WaitForExit();
            errorTask.Wait();
            if (p.ExitCode != 0) throw new UpdateException("The client archive could not be extracted. Close other game windows and retry.");
            return output;
        }
    }

    private void Install(Bootstrap b) {
        string archive = Path.Combine(dataDir, "full-client.rar.part");
        string stage = Path.Combine(dataDir, "install-stage");
        string pending = Path.Combine(dataDir, "installation.pending");
        // Needs the expanded size, plus the bytes still to download, plus 1 GiB. For a 4 GiB
        // archive with 1 GiB already on disk, that is expandedSize + 3 GiB + 1 GiB.
        CheckFree(b.expandedSize + Math.Max(0, b.size - (File.Exists(archive) ? new FileInfo(archive).Length : 0)) + 1024L*1024*1024);
        SetStatus("Downloading the full game...", "First installation. Interrupted downloads can be resumed.", 0);
        UpdateCore.Download(UpdateCore.Origin + b.url, archive, b.size, b.sha256, (d,t)=>SetStatus("Downloading the full game...", Bytes(d)+" of "+Bytes(t), (int)(d*100/t)), cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();
        // The archive stays in place, so clicking Install later skips straight past the finished
        // download.
        if (UpdateCore.GameRunning(root)) throw new ReadyToInstallException("Your download is saved. Close the game, then click Install to continue.");
        SetStatus("Verifying and installing the game...", "Extracting game files. This may take several minutes.", -1);
        string unrar = Path.Combine(dataDir, "UnRAR.exe");
        UpdateCore.ExtractResource("unrar", unrar);
        UpdateCore.ExtractResource("unrar-license", Path.Combine(dataDir, "UNRAR-LICENSE.txt"));
        string listing = RunUnrar(unrar, "lb -p- \"" + archive + "\"", true);
        // The listing is checked against the expected top folder before anything is extracted.
        UpdateCore.ValidateArchiveListing(listing, b.folder);
        if (Directory.Exists(stage) && (File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0) throw new UpdateException("Linked installation folders are not supported.");
        // The pending marker makes Execute call Install again on the next run if extraction or
        // moving stops partway.
        Directory.CreateDirectory(stage); File.WriteAllText(pending, "Installation in progress.");
        RunUnrar(unrar, "x -y -o+ -p- -idp \"" + archive + "\" \"" + stage + "\"", false);
        string source = Path.Combine(stage, b.folder);
        if (!File.Exists(Path.Combine(source, "system", "L2.exe"))) throw new UpdateException("The client archive is missing L2.exe.");
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) {
            cancellation.Token.ThrowIfCancellationRequested();
            // Gives the path relative to the extracted top folder, which is then mapped under
            // root.
            string rel = file.Substring(source.Length + 1);
            // The launcher and its start script are never overwritten from the archive.
            if (rel.Equals("Ascension.exe", StringComparison.OrdinalIgnoreCase) || rel.Equals("START-ASCENSION.cmd", StringComparison.OrdinalIgnoreCase)) continue;
            string dest = Path.GetFullPath(Path.Combine(root, rel));
            // The trailing separator stops a sibling folder whose name begins with the root's name
            // from passing the prefix test.
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UpdateException("Unsafe installation path.");
            // Walks every ancestor up to the drive root and rejects the target if any existing one
            // is a reparse point.
            for (string parent = Path.GetDirectoryName(dest); parent != null; parent = Path.GetDirectoryName(parent)) if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new UpdateException("Linked installation folders are not supported.");
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // File.Move throws when the target exists, so an old copy is deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(file, dest);
        }
        // The marker is removed first, so a failure during cleanup does not trigger a full
        // reinstall.
        File.Delete(pending); Directory.Delete(stage, true); File.Delete(archive);
    }

    /// <summary>
    /// Runs on a worker thread; every exception reaches Run, which chooses the message.
    /// </summary>
    private void Execute() {
        // Restricts the process's outgoing HTTPS connections to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Paths under root are wrapped in double quotes in the unrar command lines, so a quote in
        // root would break the arguments.
        if (root.IndexOf('"') >= 0) throw new UpdateException("Choose an installation folder without quotation marks.");
        dataDir = Path.Combine(root, ".ascension");
        if (Directory.Exists(dataDir) && (File.GetAttributes(dataDir) & FileAttributes.ReparsePoint) != 0) throw new UpdateException("Linked updater folders are not supported.");
        UpdateCore.Destination(root, "system/Interface.u"); Directory.CreateDirectory(dataDir);
        // A write-and-delete probe fails early when the folder is read-only; Run maps
        // UnauthorizedAccessException to its folder message.
        string probe = Path.Combine(dataDir, "write-test.tmp"); File.WriteAllText(probe, "test"); File.Delete(probe);
        SetStatus("Checking for updates...", "Connecting to the update service.", -1);
        Release release = UpdateCore.Parse(UpdateCore.FetchManifest());
        string revisionPath = Path.Combine(dataDir, "revision.txt"); long installed = 0;
        // A missing or unreadable revision file leaves installed at 0, so any manifest revision is
        // accepted.
        if (File.Exists(revisionPath)) long.TryParse(File.ReadAllText(revisionPath), out installed);
        if (release.revision < installed) throw new UpdateException("An older update was received. Please retry later.");
        // A missing L2.exe or a leftover pending marker means a fresh or interrupted install.
        if (!File.Exists(Path.Combine(root, "system", "L2.exe")) || File.Exists(Path.Combine(dataDir, "installation.pending"))) Install(release.bootstrap);
        var needed = new List<ReleaseFile>();
        int n = 0;
        foreach (ReleaseFile f in release.files) {
            cancellation.Token.ThrowIfCancellationRequested();
            string dest = UpdateCore.Destination(root, f.path);
            // The counter is raised before the division, so file 3 of 12 shows 25%; Math.Max
            // avoids dividing by zero on an empty list.
            SetStatus("Checking game files...", f.path, ++n*100/Math.Max(1, release.files.Length));
            // The size comparison comes first and short-circuits, so files of the wrong length are
            // never hashed.
            if (!File.Exists(dest) || new FileInfo(dest).Length != f.size || UpdateCore.Hash(dest) != f.sha256) needed.Add(f);
        }
        if (needed.Count > 0) {
            // Reserves twice the total size of the needed files, plus 100 MiB.
            CheckFree(needed.Sum(x=>x.size)*2 + 100L*1024*1024);
            // The staging folder is named by revision and each file by its index, so a restart on
            // the same revision reuses the same paths.
            string stage = Path.Combine(dataDir, "update-" + release.revision); Directory.CreateDirectory(stage);
            // number is a fresh variable in each pass, so the progress lambda does not capture the
            // shared loop index.
            for (int i = 0; i < needed.Count; i++) { var f = needed[i]; int number = i + 1;
                // The download URL is built from the file's SHA-256, not from its install path.
                UpdateCore.Download(UpdateCore.Origin + "downloads/ascension-updates/files/" + f.sha256 + ".bin", Path.Combine(stage, i + ".new"), f.size, f.sha256, (d,t)=>SetStatus("Downloading update...", "File "+number+" of "+needed.Count+" ... "+f.path, (int)(d*100/t)), cancellation.Token);
            }
            cancellation.Token.ThrowIfCancellationRequested();
            // Staged files are kept, so clicking Install later only needs to commit them.
            if (UpdateCore.GameRunning(root)) throw new ReadyToInstallException("Your updates are downloaded. Close the game, then click Install to apply them.");
            SetStatus("Applying verified updates...", "Finishing the update. Please keep this window open.", -1);
            UpdateCore.Commit(root, needed, stage);
        }
        // Written only after a successful commit, and even when nothing was needed, so the
        // rollback check sees the new revision.
        File.WriteAllText(revisionPath, release.revision.ToString());
        cancellation.Token.ThrowIfCancellationRequested();
        string connection = Path.Combine(root, "Ascension.Connection.exe"); UpdateCore.ExtractResource("connection", connection);
        SetStatus("Your client is up to date.", "Starting Ascension...", 100);
        // The launcher is started with root as its working folder; Run then closes the window.
        Process.Start(new ProcessStartInfo(connection){ WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// Only success or cancellation closes the window. Any other failure leaves it open with Retry,
    /// or with Install when the download is already done.
    /// </summary>
    private async Task Run() {
        if (working) return;
        working = true;
        action.Enabled = false;
        action.Text = "Please wait...";
        try {
            await Task.Run(Execute);
            working = false;
            Close();
        }
        catch (OperationCanceledException) {
            working = false;
            Close();
        }
        catch (Exception ex) {
            working = false;
            // The first matching type picks the detail text, so an UpdateException's own message
            // wins over the generic connection, permission and disk texts.
            SetStatus(ex is ReadyToInstallException ? "Download complete. Ready to install." : "Unable to complete the update.",
                ex is UpdateException ? ex.Message
                : ex is WebException ? "Could not reach the update service. Check your connection and click Retry."
                : ex is UnauthorizedAccessException ? "The game folder is not writable. Move the launcher to a folder you own and retry."
                : ex is IOException ? "Could not update the game files. Close all game windows, check free disk space and click Retry."
                : "The update could not be completed. Click Retry, or contact support if the problem continues.", -1);
            action.Text = ex is ReadyToInstallException ? "Install" : "Retry";
            action.Enabled = true;
            // Overwrites the previous log on each failure; any error while writing it is ignored
            // so the Retry state still shows.
            try { File.WriteAllText(Path.Combine(dataDir ?? root, "Updater-error.log"), DateTime.UtcNow.ToString("s") + " " + ex.GetType().Name + ": " + ex.Message); } catch {}
        }
    }

    [STAThread]
    public static int Main(string[] args) {
        // A console mode that parses a manifest file and reports success through exit code 0 or 1
        // without opening a window.
        if (args.Length == 2 && args[0] == "--verify-manifest") {
            try { Release r = UpdateCore.Parse(File.ReadAllBytes(args[1])); Console.WriteLine("Verified release " + r.revision + " with " + r.files.Length + " update files."); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // The mutex name uses the hex SHA-256 of the lowercased base folder, so paths that differ
        // only in case map to the same name. This allows one updater per folder within the
        // session.
        bool created; string id; using (SHA256 sha = SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant()))).Replace("-", "");
        using (var m = new Mutex(true, "Local\\AscensionUpdater-" + id, out created)) {
            if (!created) { MessageBox.Show("The Ascension updater is already running.", "ZenvaVik Ascension"); return 0; }
            // The mutex is released in finally, so it is freed even if the window loop throws.
            try { Application.Run(new UpdaterForm()); } finally { m.ReleaseMutex(); }
        }
        return 0;
    }
}
