// Stand-in update service, publishing side: from a client folder it writes what the service serves,
// the full client as a RAR 4 archive of stored entries, the update files by hash, and the manifest
// signed with the stand-in test key.   publish CLIENT_DIR SITE_DIR REVISION
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Entries are stored uncompressed (method 0x30) under backslash paths below Folder. The stub
/// archives nothing it would have to compress, so any RAR reader can unpack them.
/// </summary>
public static class Publisher {
    const string Folder = "ZenvaVik Ascension";

    public static int Main(string[] a) {
        if (a.Length != 3) { Console.Error.WriteLine("usage: publish CLIENT_DIR SITE_DIR REVISION"); return 2; }
        Publish(a[0], a[1], long.Parse(a[2]));
        return 0;
    }

    public static void Publish(string client, string site, long revision) {
        client = Path.GetFullPath(client).TrimEnd(Path.DirectorySeparatorChar);
        string downloads = Path.Combine(site, "downloads"), files = Path.Combine(downloads, "ascension-updates", "files");
        Directory.CreateDirectory(files);
        string[] paths = Directory.GetFiles(client, "*", SearchOption.AllDirectories).Select(f => f.Substring(client.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        string archive = Path.Combine(downloads, "ZenvaVik-Ascension.rar");
        WriteRar(client, paths, archive);
        var listed = new List<ReleaseFile>();
        foreach (string p in paths) {
            try { UpdateCore.SafePath(p); } catch (UpdateException) { continue; }
            string file = Path.Combine(client, p), hash = UpdateCore.Hash(file);
            File.Copy(file, Path.Combine(files, hash + ".bin"), true);
            listed.Add(new ReleaseFile { path = p, size = new FileInfo(file).Length, sha256 = hash });
        }
        var release = new Release { schema = 1, revision = revision, files = listed.ToArray(), bootstrap = new Bootstrap {
            url = "downloads/ZenvaVik-Ascension.rar", sha256 = UpdateCore.Hash(archive), size = new FileInfo(archive).Length, folder = Folder,
            expandedSize = paths.Sum(p => new FileInfo(Path.Combine(client, p)).Length) } };
        File.WriteAllText(Path.Combine(downloads, "ascension-updates", "manifest.json"), Signed(release));
    }

    // The manifest envelope: the release's UTF-8 JSON, and its RSA SHA-256 signature by the stand-in key.
    public static string Signed(Release release) {
        byte[] payload = Encoding.UTF8.GetBytes(UpdateCore.Json().Serialize(release));
        using (var rsa = new RSACryptoServiceProvider()) {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin-signing-key.xml")));
            return UpdateCore.Json().Serialize(new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
        }
    }

    // RAR 4: signature, main header, one file header with the stored bytes per file, end header.
    static void WriteRar(string client, string[] paths, string archive) {
        using (var w = new BinaryWriter(File.Create(archive))) {
            w.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 });
            Header(w, 0x73, 0, new byte[6]);
            foreach (string p in paths) {
                byte[] data = File.ReadAllBytes(Path.Combine(client, p)), name = Encoding.UTF8.GetBytes(Folder + "\\" + p.Replace('/', '\\'));
                DateTime t = File.GetLastWriteTime(Path.Combine(client, p));
                var fields = new MemoryStream();
                using (var f = new BinaryWriter(fields)) {
                    f.Write(data.Length); f.Write(data.Length); f.Write((byte)2); f.Write(Crc32(data));
                    f.Write((t.Year - 1980) << 25 | t.Month << 21 | t.Day << 16 | t.Hour << 11 | t.Minute << 5 | t.Second / 2);
                    f.Write((byte)20); f.Write((byte)0x30); f.Write((ushort)name.Length); f.Write(0x20); f.Write(name);
                }
                Header(w, 0x74, 0x8000, fields.ToArray());
                w.Write(data);
            }
            Header(w, 0x7B, 0x4000, new byte[0]);
        }
    }

    static void Header(BinaryWriter w, byte type, ushort flags, byte[] fields) {
        var body = new List<byte> { type };
        body.AddRange(BitConverter.GetBytes(flags));
        body.AddRange(BitConverter.GetBytes((ushort)(7 + fields.Length)));
        body.AddRange(fields);
        w.Write((ushort)Crc32(body.ToArray())); w.Write(body.ToArray());
    }

    static uint Crc32(byte[] data) {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1; }
        return ~crc;
    }
}
