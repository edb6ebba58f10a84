using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Evlenia {
    /// <summary>
    /// Keeps the game folder under root equal to a signed release manifest: it verifies the
    /// manifest, hashes local files to find differences, downloads and unpacks changed files into a
    /// work folder, then swaps them in under a journal so an interrupted apply can be undone.
    /// </summary>
    public sealed class UpdateEngine : IDisposable {
        /// <summary>
        /// Base address for both the manifest and the packed files; every request goes to a path
        /// under it.
        /// </summary>
        public const string Origin = "https://heriozmu.com";
        /// <summary>
        /// Matches exactly 64 hex digits, the text form of a SHA-256 digest; case is accepted
        /// because all later comparisons ignore case.
        /// </summary>
        static readonly Regex HashPattern = new Regex("^[a-fA-F0-9]{64}$");
        /// <summary>
        /// Matches reserved device names alone or followed by an extension, so both "nul" and
        /// "NUL.txt" are rejected as path segments.
        /// </summary>
        static readonly Regex DeviceName = new Regex("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Full folder path that always ends in a separator, so the StartsWith check in FilePath
        /// cannot accept a sibling folder such as "Game2" for a root of "Game".
        /// </summary>
        readonly string root;
        /// <summary>
        /// Internal folder under root holding the journal, manifests, backups, downloads and staged
        /// files.
        /// </summary>
        readonly string work;
        /// <summary>
        /// RSA public key in XML form, used by ParseEnvelope to check manifest signatures.
        /// </summary>
        readonly string publicKey;
        readonly HttpClient http;
        /// <summary>
        /// Shared by all Progress calls to throttle reports regardless of which loop sends them.
        /// </summary>
        readonly Stopwatch progressClock = Stopwatch.StartNew();
        /// <summary>
        /// The serializer limits are set above the 19000000-character cap checked in ParseEnvelope,
        /// so oversized input is rejected by that check rather than by the serializer.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength=20000000, RecursionLimit=50 };
        /// <summary>
        /// Last reported phase; a change of phase always gets through the throttle in Progress.
        /// </summary>
        string previousPhase;
        /// <summary>
        /// With redirects off, a 3xx reply is not a success status and becomes NETWORK, and with
        /// decompression off the .gz bytes arrive unchanged for hashing against packedSha256.
        /// </summary>
        public UpdateEngine(string directory, string key) : this(directory, key, new HttpClientHandler { AllowAutoRedirect=false, AutomaticDecompression=DecompressionMethods.None }) {}
        /// <summary>
        /// Takes any message handler, so requests can be served without a network.
        /// </summary>
        internal UpdateEngine(string directory, string key, HttpMessageHandler handler) {
            // Example: "C:\Game" and "C:\Game\" both become "C:\Game\".
            root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            publicKey = key;
            // Checked before the work folder is created, so nothing is written through a linked
            // folder.
            RejectLinks(root);
            work = Path.Combine(root, ".evlenia");
            // An existing work folder is checked as well; CreateDirectory alone would accept a
            // link that is already there.
            if (Directory.Exists(work)) RejectLinks(work);
            Directory.CreateDirectory(work);
            http = new HttpClient(handler) { Timeout=TimeSpan.FromMinutes(3) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvleniaMuLauncher/1.0.2");
        }
        public void Dispose() { http.Dispose(); }
        /// <summary>
        /// Throws RESOURCE when the assembly has no resource with that name.
        /// </summary>
        public static string ReadResource(string name) { using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) { if (s==null) throw new UpdateFailure("RESOURCE"); using (var reader=new StreamReader(s)) return reader.ReadToEnd(); } }
        /// <summary>
        /// Streams the file through SHA-256 rather than loading it whole; the result is lowercase
        /// hex.
        /// </summary>
        public static string HashFile(string path) { using (FileStream f=File.OpenRead(path)) using (var sha=SHA256.Create()) return Hex(sha.ComputeHash(f)); }
        public static string HashBytes(byte[] bytes) { using (var sha=SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
        /// <summary>
        /// Turns "AB-01-..." into "ab01...", 64 characters for a SHA-256 digest.
        /// </summary>
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Walks from the path up to the drive root and throws UNSAFE_PATH if any existing
        /// component is a reparse point; components that do not exist yet are skipped.
        /// </summary>
        static void RejectLinks(string path) {
            string full=Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(full)) {
                if (Directory.Exists(full) || File.Exists(full)) if ((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0) throw new UpdateFailure("UNSAFE_PATH");
                // The loop ends when GetDirectoryName returns null at the drive root, or if it
                // ever returns its input.
                string parent=Path.GetDirectoryName(full); if (parent==full) break; full=parent;
            }
        }
        /// <summary>
        /// Turns a manifest path into a full path under root, or throws. Only "/" separators are
        /// allowed; empty segments (as in "a//b"), "." and "..", trailing spaces or dots, invalid
        /// or control characters and device names are all refused. Example:
        /// "Data/Local/MainInfo.bmd" becomes root + "Data\Local\MainInfo.bmd".
        /// </summary>
        public string FilePath(string relative) {
            if (String.IsNullOrEmpty(relative) || relative.Length>220 || relative.StartsWith("/") || relative.Contains("\\") || relative.Contains(":")) throw new UpdateFailure("UNSAFE_PATH");
            string[] parts=relative.Split('/');
            foreach (string part in parts) if (String.IsNullOrEmpty(part) || part=="." || part==".." || part.TrimEnd(' ','.')!=part || part.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || part.Any(Char.IsControl) || DeviceName.IsMatch(part)) throw new UpdateFailure("UNSAFE_PATH");
            string first=parts[0];
            // Top-level names the manifest may never overwrite: the work folder, config.ini,
            // README-PATCH.txt and the name held in LauncherUpdate.TargetName.
            if (first.Equals(".evlenia", StringComparison.OrdinalIgnoreCase) || first.Equals("config.ini", StringComparison.OrdinalIgnoreCase) || first.Equals(LauncherUpdate.TargetName, StringComparison.OrdinalIgnoreCase) || first.Equals("README-PATCH.txt", StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("PROTECTED_FILE");
            string full=Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // A last containment check on the resolved path, backing up the segment rules above.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("UNSAFE_PATH");
            // Links are checked on the final path too, so a linked subfolder cannot redirect
            // writes outside root.
            RejectLinks(full); return full;
        }
        /// <summary>
        /// Reads a JSON envelope of base64 payload and signature, checks the RSA SHA-256 signature
        /// over the payload bytes, then decodes the payload as strict UTF-8 and validates every
        /// field. Any other exception (bad JSON, base64 or key XML) is reported as MANIFEST, while
        /// UpdateFailure codes pass through unchanged.
        /// </summary>
        public ReleaseManifest ParseEnvelope(string raw) {
            try {
                // Same limit that ReadSmall applies when fetching the manifest.
                if (raw.Length>19000000) throw new UpdateFailure("MANIFEST");
                var envelope=json.Deserialize<SignedEnvelope>(raw);
                if (envelope==null || String.IsNullOrEmpty(envelope.payload) || String.IsNullOrEmpty(envelope.signature)) throw new UpdateFailure("SIGNATURE");
                byte[] payload=Convert.FromBase64String(envelope.payload), sig=Convert.FromBase64String(envelope.signature);
                if (payload.Length>12000000 || sig.Length>1024) throw new UpdateFailure("MANIFEST");
                using (var rsa=new RSACryptoServiceProvider()) {
                    rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicKey);
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new UpdateFailure("SIGNATURE");
                }
                var manifest=json.Deserialize<ReleaseManifest>(new UTF8Encoding(false, true).GetString(payload));
                // Only schema 1 is accepted; generation must be positive because it orders
                // releases for the rollback checks.
                if (manifest==null || manifest.schema!=1 || manifest.generation<=0 || String.IsNullOrEmpty(manifest.release) || manifest.release.Length>80 || manifest.files==null || manifest.files.Count==0 || manifest.files.Count>40000) throw new UpdateFailure("MANIFEST");
                var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
                foreach (var f in manifest.files) {
                    // Each packed file must be at least 18 bytes, the size of an empty gzip header
                    // plus trailer; each size is capped at 512 MiB.
                    if (f==null || !HashPattern.IsMatch(f.sha256 ?? "") || !HashPattern.IsMatch(f.packedSha256 ?? "") || f.size<0 || f.size>512L*1024*1024 || f.packedSize<18 || f.packedSize>512L*1024*1024) throw new UpdateFailure("MANIFEST");
                    // Called for validation only; an unsafe or protected path rejects the whole
                    // manifest.
                    FilePath(f.path);
                    // Duplicates are found ignoring case, so "Main.exe" and "main.exe" cannot both
                    // be listed for the same file.
                    if (!seen.Add(f.path)) throw new UpdateFailure("MANIFEST");
                    total+=f.size;
                    // The unpacked sum is capped at 15000000000 bytes and checked after each file,
                    // so the running total stays small.
                    if (total>15000000000L) throw new UpdateFailure("MANIFEST");
                }
                // Both required entries are looked up through the case-insensitive set.
                if (!seen.Contains("Main.exe") || !seen.Contains("Data/Local/MainInfo.bmd")) throw new UpdateFailure("MANIFEST");
                return manifest;
            } catch (UpdateFailure) { throw; } catch { throw new UpdateFailure("MANIFEST"); }
        }
        /// <summary>
        /// Writes to file + ".new" and then replaces or moves it into place, so a reader sees
        /// either the old or the whole new text; a leftover ".new" from a crash is simply
        /// overwritten.
        /// </summary>
        static void AtomicText(string file, string text) {
            string temporary=file+".new";
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
        }
        /// <summary>
        /// Reads a response body of at most limit bytes, or throws. The Content-Length header is
        /// checked first, and the running count is checked again while reading, so a missing or
        /// false header cannot push past the limit.
        /// </summary>
        public async Task<byte[]> ReadSmall(Uri url, int limit, CancellationToken token) {
            using (HttpResponseMessage response=await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                if (!response.IsSuccessStatusCode) throw new UpdateFailure("NETWORK");
                var length=response.Content.Headers.ContentLength; if (length.HasValue && length.Value>limit) throw new UpdateFailure("MANIFEST");
                using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using(MemoryStream output=new MemoryStream()) {
                    byte[] buffer=new byte[65536]; int n;
                    while((n=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0) { if (output.Length+n>limit) throw new UpdateFailure("MANIFEST"); output.Write(buffer,0,n); }
                    return output.ToArray();
                }
            }
        }
        /// <summary>
        /// The strict decoder throws on invalid UTF-8 instead of replacing bytes before the
        /// signature is checked.
        /// </summary>
        public async Task<string> FetchManifest(CancellationToken token) {
            return new UTF8Encoding(false,true).GetString(await ReadSmall(new Uri(Origin+"/updates/client-manifest.json"), 19000000, token).ConfigureAwait(false));
        }
        /// <summary>
        /// Check used while the game is running and files cannot be replaced: any unfinished apply
        /// (a journal) or any missing or differing file throws RUNNING. An equal generation passes;
        /// only a lower one than the installed release throws OLD_RELEASE.
        /// </summary>
        public async Task<ReleaseManifest> VerifyRunningAsync(IProgress<UpdateProgress> progress, CancellationToken token) {
            if (File.Exists(InternalPath("journal.json"))) throw new UpdateFailure("RUNNING");
            var manifest=ParseEnvelope(await FetchManifest(token).ConfigureAwait(false));
            string installed=InternalPath("installed-manifest.json");
            if (File.Exists(installed) && manifest.generation<ParseEnvelope(File.ReadAllText(installed)).generation) throw new UpdateFailure("OLD_RELEASE");
            int done=0; var clock=Stopwatch.StartNew();
            foreach (GameFile file in manifest.files) {
                token.ThrowIfCancellationRequested();
                string local=FilePath(file.path);
                if (!File.Exists(local) || new FileInfo(local).Length!=file.size || !HashFile(local).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("RUNNING");
                done++;
                // Reports at most about every 90 ms, plus once for the last file.
                if (clock.ElapsedMilliseconds>90 || done==manifest.files.Count) { Progress(progress, "verify", 100.0*done/manifest.files.Count, file.path, done, manifest.files.Count, 0, 0); clock.Restart(); }
            }
            return manifest;
        }
        /// <summary>
        /// While the game runs, tries to verify without changing files; if that succeeds the
        /// verified manifest is returned. On RUNNING it reports wait-game and polls every second
        /// until the game exits, then the outer loop sees it stopped and falls through to a full
        /// update. Other failures propagate.
        /// </summary>
        public async Task<ReleaseManifest> PrepareForLaunchAsync(Func<bool> gameRunning, IProgress<UpdateProgress> progress, CancellationToken token) {
            while (gameRunning()) {
                try { return await VerifyRunningAsync(progress, token).ConfigureAwait(false); }
                catch (UpdateFailure failure) { if (failure.Code!="RUNNING") throw; }
                Progress(progress, "wait-game", 0, "", 0, 0, 0, 0);
                while (gameRunning()) await Task.Delay(1000, token).ConfigureAwait(false);
            }
            // Cancellation during the wait is raised by Task.Delay; this catches it when the game
            // was not running at all.
            token.ThrowIfCancellationRequested();
            return await UpdateAsync(progress, token, false).ConfigureAwait(false);
        }
        /// <summary>
        /// Resolves a name under the work folder, such as "backup/Data/x.bmd"; forward slashes are
        /// normalized by GetFullPath, and the prefix check keeps the result inside work.
        /// </summary>
        string InternalPath(string name) {
            string full=Path.GetFullPath(Path.Combine(work, name));
            if (!full.StartsWith(work+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("UNSAFE_PATH");
            RejectLinks(full); return full;
        }
        /// <summary>
        /// Undoes an interrupted Apply. The pending manifest, which passes the signature check,
        /// bounds which paths the journal may touch; entries are undone in reverse order. A started
        /// entry gets its backup moved back, or its new file deleted when the path did not exist
        /// before; unstarted entries are left alone. The journal is deleted last.
        /// </summary>
        public void Recover() {
            string journalPath=InternalPath("journal.json");
            if (!File.Exists(journalPath)) return;
            var pending=ParseEnvelope(File.ReadAllText(InternalPath("pending-manifest.json")));
            var allowed=new HashSet<string>(pending.files.Select(f=>f.path), StringComparer.OrdinalIgnoreCase);
            var journal=json.Deserialize<Journal>(File.ReadAllText(journalPath));
            if (journal==null || journal.entries==null || journal.entries.Count>40000) throw new UpdateFailure("RECOVERY");
            foreach (JournalEntry entry in journal.entries.AsEnumerable().Reverse()) {
                if (!allowed.Contains(entry.path)) throw new UpdateFailure("RECOVERY");
                string destination=FilePath(entry.path), backup=InternalPath("backup/"+entry.path);
                if (entry.started) {
                    if (File.Exists(backup)) { if (File.Exists(destination)) File.Delete(destination); Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Move(backup, destination); }
                    else if (!entry.existed && File.Exists(destination)) File.Delete(destination);
                }
            }
            File.Delete(journalPath);
        }
        /// <summary>
        /// Drops a report only when the phase is unchanged, the item is not the last, and under 100
        /// ms have passed. With total 0, done&lt;total is false, so calls such as the manifest
        /// report are always delivered.
        /// </summary>
        void Progress(IProgress<UpdateProgress> p, string phase, double percent, string file, int done, int total, long bytes, long totalBytes) {
            if (p==null) return;
            if (phase==previousPhase && done<total && progressClock.ElapsedMilliseconds<100) return;
            previousPhase=phase; progressClock.Restart();
            p.Report(new UpdateProgress { phase=phase, percent=percent, file=file, completed=done, total=total, bytes=bytes, totalBytes=totalBytes });
        }
        /// <summary>
        /// Full update: recover, fetch and verify the manifest, refuse an older generation, hash
        /// every file to find changes, check free space, download and stage each change, then
        /// apply. Percent bands are 1 for manifest, 2 to 25 for verify, 25 to 85 for download, 85
        /// to 99 for apply and 100 for ready.
        /// </summary>
        public async Task<ReleaseManifest> UpdateAsync(IProgress<UpdateProgress> progress, CancellationToken token, bool repair) {
            // Runs first so files left half-applied by a crash are restored before they are
            // hashed.
            Recover();
            Progress(progress, "manifest", 1, "", 0, 0, 0, 0);
            var envelope=await FetchManifest(token).ConfigureAwait(false);
            var manifest=ParseEnvelope(envelope);
            string installed=InternalPath("installed-manifest.json");
            if (File.Exists(installed)) {
                var previous=ParseEnvelope(File.ReadAllText(installed));
                if (manifest.generation<previous.generation) throw new UpdateFailure("OLD_RELEASE");
            }
            var changed=new List<GameFile>(); int checkedCount=0; var clock=Stopwatch.StartNew();
            foreach (GameFile file in manifest.files) {
                token.ThrowIfCancellationRequested();
                string local=FilePath(file.path);
                // The size comparison comes before hashing so differing files are found without
                // reading them.
                if (!File.Exists(local) || new FileInfo(local).Length!=file.size || !HashFile(local).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) changed.Add(file);
                checkedCount++;
                if (clock.ElapsedMilliseconds>90 || checkedCount==manifest.files.Count) { Progress(progress, "verify", 2+23.0*checkedCount/manifest.files.Count, file.path, checkedCount, manifest.files.Count, 0, 0); clock.Restart(); }
            }
            // Counts every changed file, including ones already staged, which are counted as
            // downloaded below.
            long downloadTotal=changed.Sum(f=>f.packedSize), downloaded=0;
            var drive=new DriveInfo(Path.GetPathRoot(root));
            // Needs unpacked plus packed size of each change plus 256 MiB. Example: one 100 MiB
            // file packed to 40 MiB needs 396 MiB free.
            if (drive.AvailableFreeSpace<changed.Sum(f=>f.size+f.packedSize)+268435456L) throw new UpdateFailure("SPACE");
            checkedCount=0;
            foreach (GameFile file in changed) {
                token.ThrowIfCancellationRequested();
                // Downloads are named by packed hash and staged files by content hash, so an
                // earlier run's work is found and reused.
                string packed=InternalPath("downloads/"+file.packedSha256.ToLowerInvariant()+".gz");
                string staged=InternalPath("staged/"+file.sha256.ToLowerInvariant()+".bin");
                Directory.CreateDirectory(Path.GetDirectoryName(packed)); Directory.CreateDirectory(Path.GetDirectoryName(staged));
                // A valid staged file skips both download and decompression.
                bool needPacked=!File.Exists(staged) || new FileInfo(staged).Length!=file.size || !HashFile(staged).Equals(file.sha256, StringComparison.OrdinalIgnoreCase);
                if (needPacked) {
                    if (!File.Exists(packed) || new FileInfo(packed).Length!=file.packedSize || !HashFile(packed).Equals(file.packedSha256, StringComparison.OrdinalIgnoreCase)) {
                        // Partial downloads are not resumed; any old .part file is removed and the
                        // body fetched again.
                        string partial=packed+".part"; if (File.Exists(partial)) File.Delete(partial);
                        using (var response=await http.GetAsync(new Uri(Origin+"/updates/files/"+file.packedSha256.ToLowerInvariant()+".gz"), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                            if (!response.IsSuccessStatusCode) throw new UpdateFailure("NETWORK");
                            if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value!=file.packedSize) throw new UpdateFailure("DOWNLOAD");
                            using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using(var output=new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                byte[] buffer=new byte[131072]; int n; long got=0;
                                while((n=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0) {
                                    // The count is checked before writing, so an overlong body
                                    // never grows the file past packedSize.
                                    got+=n; if (got>file.packedSize) throw new UpdateFailure("DOWNLOAD");
                                    await output.WriteAsync(buffer,0,n,token).ConfigureAwait(false);
                                    // Example: downloadTotal 200 MB, 50 MB done and 50 MB of this
                                    // file gives 25 + 60 × 0.5 = 55 percent.
                                    if (clock.ElapsedMilliseconds>90) { Progress(progress, "download", 25+60.0*(downloaded+got)/Math.Max(1,downloadTotal), file.path, checkedCount, changed.Count, downloaded+got, downloadTotal); clock.Restart(); }
                                }
                                // A short body is refused as well as a long one.
                                if (got!=file.packedSize) throw new UpdateFailure("DOWNLOAD");
                            }
                        }
                        if (!HashFile(partial).Equals(file.packedSha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("HASH");
                        // The packed file only gets its final name after its hash matches.
                        if (File.Exists(packed)) File.Delete(packed); File.Move(partial, packed);
                    }
                    // Decompression stops once output passes the manifest size, so a small archive
                    // cannot fill the disk.
                    using(FileStream input=File.OpenRead(packed))
                    using(GZipStream gzip=new GZipStream(input, CompressionMode.Decompress))
                    using(FileStream output=new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        byte[] buffer=new byte[131072]; int n; long got=0;
                        while((n=await gzip.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0) { got+=n; if (got>file.size) throw new UpdateFailure("DOWNLOAD"); await output.WriteAsync(buffer,0,n,token).ConfigureAwait(false); }
                        if (got!=file.size) throw new UpdateFailure("DOWNLOAD");
                    }
                    if (!HashFile(staged).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("HASH");
                }
                // Added whether the file was downloaded or reused, so the bar reaches 85 percent.
                downloaded+=file.packedSize;
                checkedCount++;
                Progress(progress, "download", 25+60.0*downloaded/Math.Max(1,downloadTotal), file.path, checkedCount, changed.Count, downloaded, downloadTotal);
            }
            token.ThrowIfCancellationRequested();
            // When nothing changed, only the installed manifest is recorded; otherwise Apply swaps
            // files and records it.
            if (changed.Count>0) Apply(manifest, envelope, changed, progress);
            else AtomicText(installed, envelope);
            Progress(progress, "ready", 100, "", changed.Count, changed.Count, downloaded, downloadTotal);
            return manifest;
        }
        /// <summary>
        /// Saves the pending manifest and a journal with each path's prior existence before
        /// touching any file. Each entry is marked started and saved before its destination is
        /// moved to backup, so Recover knows which files may differ. Any failure runs Recover and
        /// rethrows.
        /// </summary>
        internal void Apply(ReleaseManifest manifest, string envelope, List<GameFile> changed, IProgress<UpdateProgress> progress) {
            var journal=new Journal { entries=changed.Select(f=>new JournalEntry{ path=f.path, existed=File.Exists(FilePath(f.path)), started=false }).ToList() };
            string journalPath=InternalPath("journal.json");
            AtomicText(InternalPath("pending-manifest.json"), envelope);
            AtomicText(journalPath, json.Serialize(journal));
            try {
                for (int i=0;i<changed.Count;i++) {
                    GameFile file=changed[i];
                    string destination=FilePath(file.path), backup=InternalPath("backup/"+file.path);
                    string staged=InternalPath("staged/"+file.sha256.ToLowerInvariant()+".bin");
                    // Staged files are re-hashed here because they may have changed since the
                    // download loop.
                    if (!HashFile(staged).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("HASH");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)); Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    // A stale backup from an earlier run is removed, since File.Move fails when
                    // the target exists.
                    if (File.Exists(backup)) File.Delete(backup);
                    journal.entries[i].started=true; AtomicText(journalPath, json.Serialize(journal));
                    if (File.Exists(destination)) File.Move(destination, backup);
                    // Copied rather than moved, so the staged file stays usable; overwrite is off
                    // because the destination was just moved away.
                    File.Copy(staged, destination, false);
                    if (!HashFile(destination).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateFailure("HASH");
                    // Example: with 2 files, the first reports 85 + 14 × 1/2 = 92 percent.
                    Progress(progress, "apply", 85+14.0*(i+1)/changed.Count, file.path, i+1, changed.Count, 0, 0);
                }
                Progress(progress, "finalize", 99, "", changed.Count, changed.Count, 0, 0);
                // The installed manifest is written before the journal is deleted.
                AtomicText(InternalPath("installed-manifest.json"), envelope);
                File.Delete(journalPath);
            } catch { Recover(); throw; }
        }
    }
}
