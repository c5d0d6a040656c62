/*
 * Unit tests for the updater core. They sign releases with Publisher.Signed, run the
 * --verify-manifest mode of UpdaterForm.Main, and expect exact UpdateException messages from
 * parsing, path checks, archive listing checks and commit. Each test works in its own temporary
 * folder from NewFolder, which the end-to-end tests also use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class CoreTests {
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so tests running at the same time get
    /// distinct folders.
    /// </summary>
    internal static string NewFolder() { string d = Path.Combine(Path.GetTempPath(), "ascension-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    /// <summary>
    /// A release that passes UpdateCore.Parse; each refusal case below breaks one rule on a fresh
    /// copy, so the expected message has only one cause.
    /// </summary>
    static Release Valid() {
        return new Release { schema = 1, revision = 5, files = new[] { new ReleaseFile { path = "system/a.u", size = 1, sha256 = new string('a', 64) } },
            bootstrap = new Bootstrap { url = "downloads/ZenvaVik-Ascension.rar", sha256 = new string('b', 64), size = 1, folder = "ZenvaVik Ascension", expandedSize = 1 } };
    }

    // An envelope signed as the stand-in service signs it, with the stand-in key that App.config names.
    static byte[] Signed(Release release) { return Encoding.UTF8.GetBytes(Publisher.Signed(release)); }

    /// <summary>
    /// Console.Out and Console.Error are swapped for string writers and restored in finally even if
    /// Main throws, so later tests still write to the real console; the out values are filled there
    /// too.
    /// </summary>
    static int Verify(byte[] manifest, out string output, out string error) {
        string file = Path.Combine(NewFolder(), "manifest.json");
        File.WriteAllBytes(file, manifest);
        TextWriter stdout = Console.Out, stderr = Console.Error;
        var o = new StringWriter(); var e = new StringWriter();
        Console.SetOut(o); Console.SetError(e);
        try { return UpdaterForm.Main(new[] { "--verify-manifest", file }); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); output = o.ToString(); error = e.ToString(); }
    }

    [Fact]
    public void VerifyManifestAcceptsSignedAndRefusesTampered() {
        byte[] manifest = Signed(Valid());
        Assert.Equal(0, Verify(manifest, out string output, out _));
        // The count is the one file that Valid lists.
        Assert.Equal("Verified release 5 with 1 update files.", output.Trim());
        var envelope = UpdateCore.Json().Deserialize<Envelope>(Encoding.UTF8.GetString(manifest));
        byte[] payload = Convert.FromBase64String(envelope.payload);
        // One bit of the signed bytes changes while the old signature is kept, so the test expects
        // exit code 1 and the signature message on standard error.
        payload[payload.Length - 2] ^= 1;
        envelope.payload = Convert.ToBase64String(payload);
        Assert.Equal(1, Verify(Encoding.UTF8.GetBytes(UpdateCore.Json().Serialize(envelope)), out _, out string error));
        Assert.Equal("The update signature is invalid.", error.Trim());
    }

    [Fact]
    public void ParseRefusesManifestsThatBreakARule() {
        // Each key is the message expected when its action is applied. The duplicate case differs
        // from system/a.u only in letter case, so the test expects paths to clash regardless of
        // case.
        var cases = new Dictionary<string, Action<Release>> {
            { "Unsupported update manifest.", r => r.schema = 2 },
            { "Invalid full client package.", r => r.bootstrap.url = "downloads/other.rar" },
            { "Invalid update entry.", r => r.files = new[] { r.files[0], new ReleaseFile { path = "SYSTEM/A.u", size = 1, sha256 = new string('c', 64) } } },
            { "Unsafe update path.", r => r.files[0].path = "system/../a.u" },
        };
        foreach (var c in cases) {
            Release release = Valid(); c.Value(release);
            Assert.Equal(c.Key, Assert.Throws<UpdateException>(() => UpdateCore.Parse(Signed(release))).Message);
        }
    }

    [Fact]
    public void SafePathAndDestinationKeepWritesInsideTheGameFolder() {
        // These are refused as unsafe: a backslash separator, a leading slash, a file with no
        // folder, a name ending in a dot, and a segment shaped like a drive letter.
        foreach (string p in new[] { "system\\a.u", "/system/a.u", "a.u", "system/a.", "system/C:a.u" })
            Assert.Equal("Unsafe update path.", Assert.Throws<UpdateException>(() => UpdateCore.SafePath(p)).Message);
        // The folder rule and the file type rule each give their own message, apart from the
        // generic unsafe-path one.
        Assert.Equal("Unsupported update folder.", Assert.Throws<UpdateException>(() => UpdateCore.SafePath("bin/a.u")).Message);
        Assert.Equal("Unsupported update file type.", Assert.Throws<UpdateException>(() => UpdateCore.SafePath("system/a.exe")).Message);
        string root = NewFolder();
        Assert.Equal(Path.Combine(root, "system", "a.u"), UpdateCore.Destination(root, "system/a.u"));
        Directory.CreateDirectory(Path.Combine(root, "outside"));
        // This makes root/system a symbolic link to root/outside, so Destination is expected to
        // refuse a path that would write through the link.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ln", "-s outside system") { WorkingDirectory = root, UseShellExecute = false }).WaitForExit();
        Assert.Equal("Linked game folders are not supported. Choose a normal folder.", Assert.Throws<UpdateException>(() => UpdateCore.Destination(root, "system/a.u")).Message);
    }

    [Fact]
    public void ArchiveListingNeedsHundredSafeRowsUnderTheFolder() {
        // Rows run from 0.u to 99.u, 100 in all. Adding the bare folder line, as the first call
        // does, is still accepted.
        string rows = string.Join("\n", Enumerable.Range(0, 100).Select(i => "ZenvaVik Ascension/system/" + i + ".u"));
        UpdateCore.ValidateArchiveListing("ZenvaVik Ascension\n" + rows, "ZenvaVik Ascension");
        // Dropping the first row leaves 99 rows, one short of the required 100, so the listing
        // counts as incomplete.
        Assert.Equal("The full client archive is incomplete.", Assert.Throws<UpdateException>(() => UpdateCore.ValidateArchiveListing(rows.Substring(rows.IndexOf('\n') + 1), "ZenvaVik Ascension")).Message);
        // Here there are 101 rows, but one climbs out of the folder, so the unsafe-path message
        // wins over the count.
        Assert.Equal("The client archive contains an unsafe path.", Assert.Throws<UpdateException>(() => UpdateCore.ValidateArchiveListing(rows + "\nZenvaVik Ascension/../x.u", "ZenvaVik Ascension")).Message);
    }

    /// <summary>
    /// Writes the content to stage/i.new and records its hash. size equals the byte count only
    /// because every content used here is ASCII.
    /// </summary>
    static ReleaseFile Stage(string stage, int i, string path, string content) {
        string file = Path.Combine(stage, i + ".new");
        File.WriteAllText(file, content);
        return new ReleaseFile { path = path, size = content.Length, sha256 = UpdateCore.Hash(file) };
    }

    [Fact]
    public void CommitSwapsAllFilesOrRestoresThem() {
        string root = NewFolder(), stage = Path.Combine(root, "stage"), a = Path.Combine(root, "system", "a.u"), b = Path.Combine(root, "Maps", "b.unr");
        Directory.CreateDirectory(stage); Directory.CreateDirectory(Path.GetDirectoryName(a));
        File.WriteAllText(a, "old");
        // a.u already exists with "old" and Maps does not exist yet, so Commit has to replace one
        // file and create the other along with its folder; the stage folder is gone afterwards.
        UpdateCore.Commit(root, new List<ReleaseFile> { Stage(stage, 0, "system/a.u", "new a"), Stage(stage, 1, "Maps/b.unr", "new b") }, stage);
        Assert.Equal("new a", File.ReadAllText(a)); Assert.Equal("new b", File.ReadAllText(b));
        Assert.False(Directory.Exists(stage));

        Directory.CreateDirectory(stage);
        var files = new List<ReleaseFile> { Stage(stage, 0, "system/a.u", "newer a"), Stage(stage, 1, "Maps/b.unr", "newer b") };
        // The staged file is overwritten after it was hashed, so its check fails. The test expects
        // a.u to keep "new a" as well, meaning the commit is all or nothing.
        File.WriteAllText(Path.Combine(stage, "1.new"), "tampered");
        Assert.Equal("Staged update verification failed.", Assert.Throws<UpdateException>(() => UpdateCore.Commit(root, files, stage)).Message);
        Assert.Equal("new a", File.ReadAllText(a)); Assert.Equal("new b", File.ReadAllText(b));
    }
}
