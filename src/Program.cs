/*
 * Updates one launcher executable, split across two processes and checked against an RSA-signed
 * release manifest. The normal run downloads and verifies the manifest and the gzip-packed
 * executable. It stages them in a work folder under the game root and writes pending.json. It then
 * closes matching running launchers and starts a copy of itself as a worker. The worker waits for
 * its parent, swaps the executable in while keeping the old one as previous-launcher.exe, and
 * starts the new launcher. It then waits for an acknowledgement file that holds the new launcher's
 * own hash. Only that acknowledgement turns pending.json into installed.json, which sets the
 * lowest generation a later release may have. An exclusive update.lock keeps preparing and
 * applying from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace Evlenia
{
    /// <summary>
    /// Carries a short failure code as both Code and Message; Bootstrap.Main turns this and any
    /// other exception into the same message box and exit code 1.
    /// </summary>
    public sealed class UpdateFailure : Exception
    {
        public readonly string Code;
        public UpdateFailure(string code) : base(code) { Code = code; }
    }

    /// <summary>
    /// size and sha256 describe the unpacked executable, packedSize and packedSha256 the gzip
    /// download; Parse keeps both sizes at or below 16 MiB, the unpacked at least 1024 bytes and
    /// the packed at least 18.
    /// </summary>
    public sealed class GameFile
    {
        public string path; public long size; public string sha256;
        public long packedSize; public string packedSha256;
    }

    public sealed class ReleaseManifest
    {
        public int schema; public string release; public long generation;
        public List<GameFile> files;
    }

    /// <summary>
    /// Both fields are base64; the signature is checked over the decoded payload bytes, and the
    /// payload is parsed only after that check passes.
    /// </summary>
    public sealed class SignedEnvelope
    {
        public string payload; public string signature;
    }

    public sealed class UpdateProgress
    {
        public string phase; public double percent; public string file;
        public int completed; public int total; public long bytes; public long totalBytes;
    }

    public sealed class JournalEntry
    {
        public string path; public bool existed; public bool started;
    }

    public sealed class Journal
    {
        public List<JournalEntry> entries;
    }

    /// <summary>
    /// Shape of the signed payload; generation orders releases for CheckGeneration, and file is the
    /// single executable the release delivers.
    /// </summary>
    public sealed class LauncherRelease
    {
        public int schema;
        public long generation;
        public string version;
        public GameFile file;
    }

    public static class LauncherUpdate
    {
        /// <summary>
        /// Parse requires file.path to equal this name exactly, so a signed release can only name
        /// this one executable.
        /// </summary>
        public const string TargetName = "EvleniaMuLauncher.exe";
        /// <summary>
        /// Parse rejects any release whose generation is below this floor, even one inside a
        /// correctly signed envelope.
        /// </summary>
        public const long MinimumGeneration = 1789210000L;
        /// <summary>
        /// The 16 KiB JSON limit matches the raw size caps in Parse and ReadManifest.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
        /// <summary>
        /// Accepts lowercase hex only, so an uppercase digest in a manifest is rejected.
        /// </summary>
        static readonly Regex HashPattern = new Regex("^[a-f0-9]{64}$");

        /// <summary>
        /// For root C:\Game this gives C:\Game\.evlenia\launcher-update; Apply depends on this
        /// layout when it works out the root from its own location.
        /// </summary>
        static string Work(string root) { return Path.Combine(root, ".evlenia", "launcher-update"); }
        /// <summary>
        /// Walks from the full path up to the drive root and throws UNSAFE_PATH if any existing
        /// component is a reparse point; components that do not exist yet are skipped, so it can be
        /// called before a file is created.
        /// </summary>
        static void RejectLinks(string path)
        {
            string full = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(full))
            {
                if (Directory.Exists(full) || File.Exists(full))
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new UpdateFailure("UNSAFE_PATH");
                string parent = Path.GetDirectoryName(full);
                // Stops past the root, whose parent is null, or where the parent no longer changes.
                if (parent == full) break;
                full = parent;
            }
        }
        /// <summary>
        /// Checks in this order: raw size, envelope, base64 decoding with size caps, RSA signature
        /// with SHA-256, strict UTF-8 text, then fields. Any exception that is not an
        /// UpdateFailure, such as bad base64 or a bad key, becomes MANIFEST. A null envelope or a
        /// failed signature gives SIGNATURE.
        /// </summary>
        public static LauncherRelease Parse(string raw, string key)
        {
            try
            {
                if (raw == null || raw.Length > 16 * 1024) throw new UpdateFailure("MANIFEST");
                var env = Json.Deserialize<SignedEnvelope>(raw);
                if (env == null) throw new UpdateFailure("SIGNATURE");
                byte[] p = Convert.FromBase64String(env.payload), s = Convert.FromBase64String(env.signature);
                if (p.Length > 8192 || s.Length > 1024) throw new UpdateFailure("MANIFEST");
                // PersistKeyInCsp false keeps the imported public key from being stored in a key
                // container.
                using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(p, CryptoConfig.MapNameToOID("SHA256"), s)) throw new UpdateFailure("SIGNATURE"); }
                // The throwing UTF8Encoding makes invalid byte sequences fail as MANIFEST instead
                // of being decoded with replacement characters.
                var m = Json.Deserialize<LauncherRelease>(new UTF8Encoding(false, true).GetString(p));
                // For example, a size of 1023 bytes or a packedSize of 17 is rejected, as is a
                // missing or uppercase hash.
                if (m == null || m.schema != 1 || m.generation < MinimumGeneration || String.IsNullOrEmpty(m.version) || m.version.Length > 64
                    || m.file == null || m.file.path != TargetName || !HashPattern.IsMatch(m.file.sha256 ?? "") || !HashPattern.IsMatch(m.file.packedSha256 ?? "")
                    || m.file.size < 1024 || m.file.size > 16L * 1024 * 1024 || m.file.packedSize < 18 || m.file.packedSize > 16L * 1024 * 1024)
                    throw new UpdateFailure("MANIFEST");
                return m;
            }
            catch (UpdateFailure) { throw; }
            catch { throw new UpdateFailure("MANIFEST"); }
        }
        /// <summary>
        /// Writes the text to path.new, then replaces or moves it over path, so readers see either
        /// the old or the new complete content; a leftover .new from an earlier run is overwritten.
        /// </summary>
        static void AtomicText(string path, string value)
        {
            string tmp = path + ".new";
            RejectLinks(tmp);
            File.WriteAllText(tmp, value, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        static string ReadManifest(string path)
        {
            RejectLinks(path);
            FileInfo info = new FileInfo(path);
            // The length is checked before reading, so an oversized file fails as MANIFEST without
            // being loaded.
            if (info.Length > 16 * 1024) throw new UpdateFailure("MANIFEST");
            return File.ReadAllText(path);
        }

        /// <summary>
        /// With no installed.json, any valid release passes. Otherwise installed.json is
        /// re-verified with the same key. Example: installed generation 5 with hash A rejects
        /// generation 4 and generation 5 with hash B. It accepts generation 5 with hash A (the same
        /// release) and generation 6.
        /// </summary>
        static void CheckGeneration(string root, LauncherRelease next, string key)
        {
            string installed = Path.Combine(Work(root), "installed.json");
            if (!File.Exists(installed)) return;
            var current = Parse(ReadManifest(installed), key);
            if (next.generation < current.generation || (next.generation == current.generation && next.file.sha256 != current.file.sha256))
                throw new UpdateFailure("OLD_RELEASE");
        }

        static void CheckFile(string file, GameFile expected)
        {
            RejectLinks(file);
            // A missing file or a wrong length throws HASH before any hashing is done.
            if (!File.Exists(file) || new FileInfo(file).Length != expected.size || UpdateEngine.HashFile(file) != expected.sha256)
                throw new UpdateFailure("HASH");
        }
        /// <summary>
        /// Passes a null handler, so UpdateEngine is built with its two-argument constructor.
        /// </summary>
        public static async Task<bool> PrepareAsync(string root, string key, CancellationToken token) { return await PrepareAsync(root, key, token, null).ConfigureAwait(false); }

        /// <summary>
        /// Returns false when the target already matches the manifest, after recording it in
        /// installed.json. Returns true once a verified executable is cached and pending.json is
        /// written. Main blocks on the result, and ConfigureAwait(false) keeps the continuations
        /// from needing the calling thread.
        /// </summary>
        internal static async Task<bool> PrepareAsync(string root, string key, CancellationToken token, HttpMessageHandler handler)
        {
            root = Path.GetFullPath(root); RejectLinks(root);
            string work = Work(root);
            RejectLinks(work); Directory.CreateDirectory(work);
            // FileShare.None makes the lock exclusive; Apply opens the same file the same way, so
            // a second preparer or the worker fails with IOException while this is held.
            using (var updateLock = new FileStream(Path.Combine(work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var u = handler == null ? new UpdateEngine(root, key) : new UpdateEngine(root, key, handler))
            {
                string raw = new UTF8Encoding(false, true).GetString(await u.ReadSmall(new Uri(UpdateEngine.Origin + "/updates/launcher-manifest.json"), 16 * 1024, token).ConfigureAwait(false));
                var m = Parse(raw, key);
                CheckGeneration(root, m, key);
                string target = Path.Combine(root, TargetName);
                RejectLinks(target);
                // Already current: installed.json is refreshed from the raw manifest and false
                // tells Main that no worker is needed.
                if (File.Exists(target) && new FileInfo(target).Length == m.file.size && UpdateEngine.HashFile(target) == m.file.sha256)
                {
                    AtomicText(Path.Combine(work, "installed.json"), raw);
                    return false;
                }
                byte[] packed = await u.ReadSmall(new Uri(UpdateEngine.Origin + "/updates/files/" + m.file.packedSha256 + ".gz"), 16 * 1024 * 1024, token).ConfigureAwait(false);
                // Length and hash of the download are both checked before anything is
                // decompressed.
                if (packed.LongLength != m.file.packedSize || UpdateEngine.HashBytes(packed) != m.file.packedSha256) throw new UpdateFailure("HASH");
                // The cache name is keyed by the unpacked hash; the .partial file holds
                // decompressed output until it is verified.
                string cached = Path.Combine(work, m.file.sha256 + ".exe"), tmp = cached + ".partial";
                RejectLinks(cached); RejectLinks(tmp);
                using (var ms = new MemoryStream(packed)) using (var gz = new GZipStream(ms, CompressionMode.Decompress)) using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] b = new byte[65536]; long total = 0;
                    // The running total throws HASH as soon as it exceeds the expected size,
                    // before that chunk is written; with size 2 MiB, output stops at the chunk
                    // that passes 2 MiB.
                    for (int n; (n = await gz.ReadAsync(b, 0, b.Length, token).ConfigureAwait(false)) > 0;) { total += n; if (total > m.file.size) throw new UpdateFailure("HASH"); await output.WriteAsync(b, 0, n, token).ConfigureAwait(false); }
                    // A stream that ends short is rejected too.
                    if (total != m.file.size) throw new UpdateFailure("HASH");
                }
                CheckFile(tmp, m.file);
                // The old copy is deleted because File.Move throws when the destination exists.
                if (File.Exists(cached)) File.Delete(cached);
                File.Move(tmp, cached);
                // pending.json is written after the verified executable is in place.
                AtomicText(Path.Combine(work, "pending.json"), raw);
                return true;
            }
        }

        /// <summary>
        /// Starts a copy of this running assembly from the work folder, where Apply requires it to
        /// be. The pid and UTC start ticks let Apply tell this process apart from a later one that
        /// reuses the same pid.
        /// </summary>
        public static void StartWorker(string root, bool resumePlay)
        {
            string work = Work(root);
            RejectLinks(work);
            string copy = Path.Combine(work, "worker-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, copy, false);
            // The copy is hashed against its source before it is started.
            if (UpdateEngine.HashFile(copy) != UpdateEngine.HashFile(Assembly.GetExecutingAssembly().Location)) throw new UpdateFailure("HASH");
            using (Process p = Process.GetCurrentProcess())
            {
                string startedTicks = p.StartTime.ToUniversalTime().Ticks.ToString();
                string a = "--apply-launcher-update " + p.Id + " " + startedTicks + (resumePlay ? " --resume-play" : "");
                Process.Start(new ProcessStartInfo(copy, a) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true });
            }
        }

        /// <summary>
        /// The nonce must be 32 lowercase hex characters, or the method returns silently; this also
        /// keeps path characters out of the file name. The file holds the running assembly's hash,
        /// which Apply compares with the release's sha256.
        /// </summary>
        public static void Acknowledge(string root, string nonce)
        {
            if (!Regex.IsMatch(nonce ?? "", "^[a-f0-9]{32}$")) return;
            string work = Work(root);
            RejectLinks(work); Directory.CreateDirectory(work);
            AtomicText(Path.Combine(work, "ack-" + nonce + ".txt"), UpdateEngine.HashFile(Assembly.GetExecutingAssembly().Location));
        }

        /// <summary>
        /// Re-reads and re-verifies pending.json and its generation, then swaps the cached
        /// executable in while File.Replace keeps the old one as previous-launcher.exe. If the
        /// installed file then fails its check, the previous file is restored and the failed one is
        /// kept as rejected-launcher.exe before rethrowing.
        /// </summary>
        internal static void InstallCandidate(string root, string key)
        {
            string work = Work(root);
            var m = Parse(ReadManifest(Path.Combine(work, "pending.json")), key);
            CheckGeneration(root, m, key);
            string target = Path.Combine(root, TargetName);
            string cached = Path.Combine(work, m.file.sha256 + ".exe");
            string previous = Path.Combine(work, "previous-launcher.exe");
            RejectLinks(target); RejectLinks(previous);
            // A target that already hashes to the release, as after an earlier successful swap,
            // ends the call without touching any files.
            if (File.Exists(target) && UpdateEngine.HashFile(target) == m.file.sha256) return;
            CheckFile(cached, m.file);
            if (File.Exists(target)) File.Replace(cached, target, previous);
            else File.Move(cached, target);
            try { CheckFile(target, m.file); }
            catch
            {
                if (File.Exists(previous)) File.Replace(previous, target, Path.Combine(work, "rejected-launcher.exe"));
                throw;
            }
        }

        /// <summary>
        /// Runs as the worker: it checks its own location, waits for its parent, installs under the
        /// lock with retries, and starts the new launcher with a fresh nonce. It polls up to 300
        /// times at 100 ms, about 30 seconds, and returns 0 only when a matching acknowledgement
        /// appears.
        /// </summary>
        public static int Apply(string[] args, string key)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string work = Path.GetDirectoryName(exe);
            // The worker must run from .evlenia\launcher-update, because the game root is derived
            // as two levels above it.
            if (!Path.GetFileName(work).Equals("launcher-update", StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(Path.GetDirectoryName(work)).Equals(".evlenia", StringComparison.OrdinalIgnoreCase))
                throw new UpdateFailure("UNSAFE_PATH");
            string root = Path.GetDirectoryName(Path.GetDirectoryName(work));
            RejectLinks(root); RejectLinks(work);
            int parent; long started;
            // args[0] is the mode flag, args[1] the parent pid and args[2] its UTC start ticks.
            if (args.Length < 3 || !Int32.TryParse(args[1], out parent) || !Int64.TryParse(args[2], out started))
                throw new UpdateFailure("MANIFEST");
            Process watched = null;
            // GetProcessById throws ArgumentException when no process has that id; a parent that
            // is already gone means there is nothing to wait for.
            try { watched = Process.GetProcessById(parent); } catch (ArgumentException) {}
            if (watched != null)
                using (watched)
                {
                    // A parent that exits right after the lookup has no start time left to read,
                    // and is then left like one with a different start time.
                    long currentStart = 0;
                    try { currentStart = watched.StartTime.ToUniversalTime().Ticks; } catch (InvalidOperationException) {}
                    // A matching start time identifies the parent; a process with a different
                    // start time reuses the pid and is not waited for.
                    if (currentStart == started)
                    {
                        string installedPath = Path.Combine(root, TargetName);
                        // The watched process must be the installed launcher or TalviZo.exe in the
                        // same root. One that has exited since holds nothing open and is let go.
                        string actualPath = null;
                        try { actualPath = watched.MainModule.FileName; } catch (InvalidOperationException) {}
                        if (actualPath != null && !actualPath.Equals(installedPath, StringComparison.OrdinalIgnoreCase)
                            && !actualPath.Equals(Path.Combine(root, "TalviZo.exe"), StringComparison.OrdinalIgnoreCase))
                            throw new UpdateFailure("UNSAFE_PATH");
                        // Waits at most 60 seconds for the parent to exit, then gives up with
                        // RUNNING.
                        if (!watched.WaitForExit(60000)) throw new UpdateFailure("RUNNING");
                    }
                }
            using (var updateLock = new FileStream(Path.Combine(work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string raw = ReadManifest(Path.Combine(work, "pending.json"));
                var release = Parse(raw, key);
                CheckGeneration(root, release, key);
                IOException replaceFailure = null;
                // Up to 30 attempts 200 ms apart, about 6 seconds, retry only IOException, such as
                // a sharing violation on the executable; other exceptions end the loop at once.
                for (int retry = 0; retry < 30; retry++)
                {
                    try { InstallCandidate(root, key); replaceFailure = null; break; }
                    catch (IOException ex) { replaceFailure = ex; Thread.Sleep(200); }
                }
                if (replaceFailure != null) throw replaceFailure;
                // A fresh nonce names a new acknowledgement file, so a file from an earlier
                // attempt cannot match.
                string nonce = Guid.NewGuid().ToString("N");
                string ack = Path.Combine(work, "ack-" + nonce + ".txt");
                bool resume = Array.IndexOf(args, "--resume-play") >= 0;
                var child = Process.Start(new ProcessStartInfo(Path.Combine(root, TargetName), "--self-update-ack " + nonce + (resume ? " --resume-play" : ""))
                { WorkingDirectory = root, UseShellExecute = true });
                using (child)
                {
                for (int i = 0; i < 300; i++)
                {
                    // Exit is read before the ack file, so a launcher that acknowledges and exits
                    // within one poll is not taken for one that exited without acknowledging.
                    bool exited = child.HasExited;
                    if (File.Exists(ack) && File.ReadAllText(ack) == release.file.sha256)
                    {
                        // Success records the release as installed, then removes the
                        // acknowledgement and pending.json.
                        AtomicText(Path.Combine(work, "installed.json"), raw);
                        File.Delete(ack); File.Delete(Path.Combine(work, "pending.json"));
                        return 0;
                    }
                    // Exiting without a matching acknowledgement restores previous-launcher.exe,
                    // keeping the new file as failed-launcher.exe. It starts the restored launcher
                    // with --skip-self-update-once and then throws RECOVERY.
                    if (exited)
                    {
                        string previous = Path.Combine(work, "previous-launcher.exe");
                        if (File.Exists(previous))
                        {
                            File.Replace(previous, Path.Combine(root, TargetName), Path.Combine(work, "failed-launcher.exe"));
                            Process.Start(new ProcessStartInfo(Path.Combine(root, TargetName), "--skip-self-update-once") { WorkingDirectory = root, UseShellExecute = true });
                        }
                        throw new UpdateFailure("RECOVERY");
                    }
                    Thread.Sleep(100);
                }
                // With neither an acknowledgement nor an exit after the polls, pending.json and
                // the new executable stay in place.
                throw new UpdateFailure("SELF_UPDATE_SLOW");
                }
            }
        }
    }

    public static class Bootstrap
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // TLS 1.2 is set before any request is made.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string key = UpdateEngine.ReadResource("updates-public-key.xml");
                if (args.Length > 0 && args[0] == "--apply-launcher-update") return LauncherUpdate.Apply(args, key);
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string exe = Path.Combine(root, LauncherUpdate.TargetName);
                bool changed = LauncherUpdate.PrepareAsync(root, key, CancellationToken.None).GetAwaiter().GetResult();
                if (changed)
                {
                    // Only processes whose module path equals the target in this root are asked to
                    // close, each given 60 seconds before RUNNING.
                    foreach (Process old in Process.GetProcessesByName("EvleniaMuLauncher"))
                        using (old)
                            if (old.MainModule.FileName.Equals(exe, StringComparison.OrdinalIgnoreCase))
                            { old.CloseMainWindow(); if (!old.WaitForExit(60000)) throw new UpdateFailure("RUNNING"); }
                    // This path never asks the new launcher to resume play.
                    LauncherUpdate.StartWorker(root, false);
                    return 0;
                }
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = true });
                return 0;
            }
            catch (Exception)
            {
                // Every failure ends here with the same message in two languages and exit code 1.
                MessageBox.Show("Could not update the launcher. Close the launcher and try again. Your game files and settings have not been changed.\n\nNie udało się zaktualizować launchera. Zamknij launcher i spróbuj ponownie. Pliki gry i ustawienia zostały zachowane.", "EvleniaMu", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return 1;
            }
        }
    }
}
