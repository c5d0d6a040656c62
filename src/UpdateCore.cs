/*
 * Downloads, verifies and installs signed game updates. FetchManifest reads a size-capped manifest
 * envelope, and Parse checks its RSA signature before trusting the payload, then bounds every
 * entry. Download fetches each file into a staging path, resuming partial files, and accepts it
 * only when both size and SHA-256 match. Commit then moves the staged files into the game folder
 * and rolls back on any failure. Destination and SafePath confine every target to the game root,
 * and Request limits all traffic to one HTTPS host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
/// <summary>
/// Failures meant for the user carry their message text in this exception; ReadyToInstallException
/// is a subtype, so catch blocks for UpdateException also receive it.
/// </summary>
public class UpdateException : Exception { public UpdateException(string message) : base(message) {} }
public class ReadyToInstallException : UpdateException { public ReadyToInstallException(string message) : base(message) {} }
public class ReleaseFile { public string path; public long size; public string sha256; }
public class Bootstrap { public string url, sha256, folder; public long size, expandedSize; }
public class Release { public int schema; public long revision; public Bootstrap bootstrap; public ReleaseFile[] files; }
public class Envelope { public string payload, signature; }
public static class UpdateCore {
 public const string Origin="https://zenvavik.example/", Feed="https://zenvavik.example/downloads/ascension-updates/manifest.json";
 // A test setup may name another verification key in the appSettings key UpdatePublicKey.
 public static readonly string PublicKey=System.Configuration.ConfigurationManager.AppSettings["UpdatePublicKey"]??"<RSAKeyValue><Modulus>5ixOpsCGNl5qq14Pg04r60fjtKLf25uSaWY+qJMIg6+a6hGpuoLqgAk4ATmL5m2Ea6ySiah16OIUq4H+5nC5lTRqwhKdDkpCc5Cjv4BJAx9Mc6paxtEQplmZDRG/jMgRUv/r3tpV6uF4HaNiloJtPKCWJ273H3wfpw3+6ncd0wLsV/kZlD8P4FsfY0kyJhC5XiNmopdExvNTngJweCtxJJlFeegTW4ucgbPAs28HqibXZK8bSTGXRtn84W/2gQvpc5JHa2fU2lwU/RQMsz9yhAjKpD2AEHn9uILptkETdAhAEtHYrN74Pm1IW5b09HjxfSrB1l+FWVy2S1aXiGe3SKog/tRbkrtf0ujCoYcBLCxZmR3Hn4aB9/R/wHT1iZ8hNeThA7XD5MsnA7e/T7qLac7YGwp2FoJQxsRCJ9SObw155BhDCIUcRQRzLxEKkv+JrXja67dslQM+XtWtdEMTZBjm6a1QMsPNgt72JaFlPQFhQl8/E153T0tJlXtQ1hwR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 /// <summary>
 /// A fresh serializer per call, capped at 4,194,304 characters and 32 nesting levels, matching the
 /// 4 MiB byte limit on the manifest.
 /// </summary>
 public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=4194304,RecursionLimit=32};}
 /// <summary>
 /// Returns lowercase hex with no dashes, the same form IsHash accepts, so the two can be compared
 /// with plain string equality.
 /// </summary>
 public static string Hash(string path){using(FileStream s=File.OpenRead(path))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Uppercase hex fails, so manifests must use lowercase digests.
 /// </summary>
 public static bool IsHash(string s){return s!=null&&s.Length==64&&s.All(c=>"0123456789abcdef".IndexOf(c)>=0);}
 /// <summary>
 /// Rejects backslashes, leading slashes, colons, control characters and paths over 220 characters
 /// before the path is split.
 /// </summary>
 public static void SafePath(string p){if(string.IsNullOrEmpty(p)||p.Length>220||p.Contains("\\")||p.StartsWith("/")||p.Contains(":")||p.Any(c=>c<32))throw new UpdateException("Unsafe update path.");
 // At least two segments are required: a top-level folder plus a file name. Empty, dot and dot-dot
 // segments, and trailing dots or spaces (which Windows strips), are refused.
 string[] parts=p.Split('/');if(parts.Length<2||parts.Any(x=>x==""||x=="."||x==".."||x.EndsWith(".")||x.EndsWith(" ")||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0))throw new UpdateException("Unsafe update path.");
 // The first segment must be one of these folders, matched case-insensitively, so "maps/x.unr"
 // passes.
 string[] folders={"system","SysTextures","Textures","Animations","StaticMeshes","Sounds","Maps","L2text","L2text_classic","Voice","Video","music"};if(!folders.Contains(parts[0],StringComparer.OrdinalIgnoreCase))throw new UpdateException("Unsupported update folder.");
 // Only these extensions may be installed; "Maps/x.exe" fails here even with a valid folder.
 string[] ext={".u",".ugx",".htm",".xdat",".dat",".utx",".ukx",".usx",".uax",".unr",".ogg",".wav",".bmp",".dds",".png",".jpg",".ttf",".int",".txt"};if(!ext.Contains(Path.GetExtension(p),StringComparer.OrdinalIgnoreCase))throw new UpdateException("Unsupported update file type.");}
 /// <summary>
 /// A separator is appended to the resolved root so that a root of "C:\Game" cannot match a target
 /// under "C:\Game2".
 /// </summary>
 public static string Destination(string root,string relative){SafePath(relative);string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));string r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!full.StartsWith(r,StringComparison.OrdinalIgnoreCase))throw new UpdateException("Update path is outside the game folder.");
  // Walks from the target up through every existing ancestor, the root and the folders above it
  // included, and refuses any reparse point, so a junction cannot redirect writes.
  for(string cur=full;cur!=null;cur=Path.GetDirectoryName(cur))if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new UpdateException("Linked game folders are not supported. Choose a normal folder.");return full;}
 /// <summary>
 /// The signature is checked over the raw payload bytes before the payload is deserialized, so
 /// unsigned JSON is never interpreted.
 /// </summary>
 public static Release Parse(byte[] raw){if(raw.Length>4194304)throw new UpdateException("Update manifest is too large.");Envelope e=Json().Deserialize<Envelope>(Encoding.UTF8.GetString(raw));byte[] payload=Convert.FromBase64String(e.payload),signature=Convert.FromBase64String(e.signature);using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(PublicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new UpdateException("The update signature is invalid.");}
  // Schema 1 only, a positive revision, and at most 10,000 file entries.
  Release m=Json().Deserialize<Release>(Encoding.UTF8.GetString(payload));if(m.schema!=1||m.revision<1||m.bootstrap==null||m.files==null||m.files.Length>10000)throw new UpdateException("Unsupported update manifest.");
  // The full client package must name this exact URL and folder; the download is capped at 100 GiB
  // and the unpacked size at 200 GiB.
  long total=0;HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(m.bootstrap.url!="downloads/ZenvaVik-Ascension.rar"||!IsHash(m.bootstrap.sha256)||m.bootstrap.size<1||m.bootstrap.size>1024L*1024*1024*100||m.bootstrap.folder!="ZenvaVik Ascension"||m.bootstrap.expandedSize<1||m.bootstrap.expandedSize>1024L*1024*1024*200)throw new UpdateException("Invalid full client package.");
  // Duplicate paths are detected case-insensitively, each file is capped at 4 GiB (1L<<32), and
  // the checked sum throws OverflowException instead of wrapping before the 100 GiB total check.
  foreach(ReleaseFile f in m.files){SafePath(f.path);if(!seen.Add(f.path)||!IsHash(f.sha256)||f.size<1||f.size>(1L<<32))throw new UpdateException("Invalid update entry.");checked{total+=f.size;}}if(total>1024L*1024*1024*100)throw new UpdateException("Update is too large.");return m;}
 /// <summary>
 /// Redirects are off, so any response must come from this host itself; caching is disabled so
 /// stale manifests or files are not served.
 /// </summary>
 public static HttpWebRequest Request(string url){Uri u=new Uri(url);if(u.Scheme!="https"||u.Host!="zenvavik.example"||!u.IsDefaultPort)throw new UpdateException("Untrusted download address.");HttpWebRequest r=(HttpWebRequest)WebRequest.Create(u);r.AllowAutoRedirect=false;r.Timeout=20000;r.ReadWriteTimeout=20000;r.UserAgent="ZenvaVik-Ascension-Updater/1.0";r.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);return r;}
 /// <summary>
 /// Rows equal to the folder itself are skipped; every other row must sit under folder plus a
 /// backslash. Fewer than 100 such rows counts as an incomplete archive.
 /// </summary>
 public static void ValidateArchiveListing(string listing,string folder){string prefix=folder+"\\";int validRows=0;foreach(string row in listing.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){string path=row.Replace('/','\\');if(path==folder)continue;if(!path.StartsWith(prefix,StringComparison.Ordinal)||path.Contains(":")||path.Split('\\').Any(x=>x==".."||x=="."))throw new UpdateException("The client archive contains an unsafe path.");validRows++;}if(validRows<100)throw new UpdateException("The full client archive is incomplete.");}
 /// <summary>
 /// The tick query string makes each URL unique to avoid cached copies, and the 4 MiB cap is
 /// enforced while reading so an oversized body is dropped early.
 /// </summary>
 public static byte[] FetchManifest(){using(HttpWebResponse response=(HttpWebResponse)Request(Feed+"?t="+DateTime.UtcNow.Ticks).GetResponse()){if(response.StatusCode!=HttpStatusCode.OK)throw new UpdateException("The update service is unavailable.");using(Stream s=response.GetResponseStream())using(MemoryStream m=new MemoryStream()){byte[] b=new byte[32768];int n;while((n=s.Read(b,0,b.Length))>0){m.Write(b,0,n);if(m.Length>4194304)throw new UpdateException("Update manifest is too large.");}return m.ToArray();}}}
 /// <summary>
 /// A file already complete and matching is reported done without a request. A partial file is
 /// resumed with a Range header. If the server answers 200 instead of 206, the file is rewritten
 /// from zero; a 206 must echo the same start offset. Example: 300 of 1000 bytes present requires
 /// "bytes 300-" and a ContentLength of 700.
 /// </summary>
 public static void Download(string url,string output,long size,string hash,Action<long,long> progress,System.Threading.CancellationToken cancel){if(File.Exists(output)&&new FileInfo(output).Length==size&&Hash(output)==hash){progress(size,size);return;}long existing=File.Exists(output)?new FileInfo(output).Length:0;if(existing>=size){File.Delete(output);existing=0;}HttpWebRequest request=Request(url);if(existing>0)request.AddRange(existing);using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(existing>0&&response.StatusCode==HttpStatusCode.OK)existing=0;else if(existing>0){string range=response.Headers["Content-Range"]??"";if(response.StatusCode!=HttpStatusCode.PartialContent||!range.StartsWith("bytes "+existing+"-",StringComparison.Ordinal))throw new UpdateException("The server returned an invalid resumed download.");}else if(response.StatusCode!=HttpStatusCode.OK)throw new UpdateException("The download is unavailable.");if(response.ContentLength>=0&&response.ContentLength!=size-existing)throw new UpdateException("Unexpected download size.");using(Stream input=response.GetResponseStream())using(FileStream outputStream=new FileStream(output,existing>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None)){byte[] b=new byte[131072];int n;long done=existing;while((n=input.Read(b,0,b.Length))>0){cancel.ThrowIfCancellationRequested();done+=n;if(done>size)throw new UpdateException("Downloaded file is larger than expected.");outputStream.Write(b,0,n);progress(done,size);}outputStream.Flush(true);}}
  // A short file is kept so Retry can resume it; a full-size file with a wrong hash is deleted,
  // since resuming it cannot help.
  if(new FileInfo(output).Length!=size)throw new UpdateException("Download incomplete. Click Retry to resume.");if(Hash(output)!=hash){File.Delete(output);throw new UpdateException("File verification failed. Please retry the download.");}}
 /// <summary>
 /// Skips writing when the target already holds identical bytes, otherwise writes a .tmp file first
 /// and then replaces the target.
 /// </summary>
 public static void ExtractResource(string name,string target){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){if(s==null)throw new UpdateException("A launcher component is missing.");byte[] resource;using(MemoryStream memory=new MemoryStream()){s.CopyTo(memory);resource=memory.ToArray();}if(File.Exists(target)&&File.ReadAllBytes(target).SequenceEqual(resource))return;Directory.CreateDirectory(Path.GetDirectoryName(target));string temp=target+".tmp";File.WriteAllBytes(temp,resource);if(File.Exists(target))File.Delete(target);File.Move(temp,target);}}
 /// <summary>
 /// If a process's module path cannot be read, the game counts as running whenever system\L2.exe
 /// exists under the root.
 /// </summary>
 public static bool GameRunning(string root){foreach(Process p in Process.GetProcessesByName("L2")){try{string path=p.MainModule.FileName;if(path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return true;}catch{if(File.Exists(Path.Combine(root,"system","L2.exe")))return true;}finally{p.Dispose();}}return false;}
 /// <summary>
 /// Staged files are named by list index (i.new); each replaced original is moved to i.old before
 /// the new file takes its place. On any failure, recorded moves are undone in reverse order. If an
 /// undo fails, the stage folder is left in place as a backup.
 /// </summary>
 public static void Commit(string root,List<ReleaseFile> files,string stage){List<Tuple<string,string,bool>> items=new List<Tuple<string,string,bool>>();bool restoreFailed=false;try{for(int i=0;i<files.Count;i++){string target=Destination(root,files[i].path),newPath=Path.Combine(stage,i+".new"),oldPath=Path.Combine(stage,i+".old");if(!File.Exists(newPath)||new FileInfo(newPath).Length!=files[i].size||Hash(newPath)!=files[i].sha256)throw new UpdateException("Staged update verification failed.");Directory.CreateDirectory(Path.GetDirectoryName(target));bool had=File.Exists(target);if(had)File.Move(target,oldPath);items.Add(Tuple.Create(target,oldPath,had));File.Move(newPath,target);}}catch{foreach(Tuple<string,string,bool> it in items.AsEnumerable().Reverse()){try{if(File.Exists(it.Item1))File.Delete(it.Item1);if(it.Item3)File.Move(it.Item2,it.Item1);}catch{restoreFailed=true;}}if(restoreFailed)throw new UpdateException("The update could not be restored automatically. Backup files are retained in "+stage);throw;}if(!restoreFailed)Directory.Delete(stage,true);}
}
