/*
 * Drives UpdateEngine end to end against the fake Server. Each test builds a signed release and a
 * temporary game folder, runs an engine on them, then checks the files on disk, the state under
 * .evlenia and the URLs the engine fetched. Failures are compared by their UpdateFailure code
 * through Server.Fails. Most tests start from Release, so f[0] is Main.exe, f[1] is MainInfo.bmd
 * and f[2] is a.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evlenia
{
    public class GameTests
    {
        /// <summary>
        /// A release must list this file as well as Main.exe, as ManifestMustBeSignedAndComplete
        /// expects.
        /// </summary>
        const string Info = "Data/Local/MainInfo.bmd";

        // A release of Main.exe, MainInfo.bmd and a.txt; the folder has an old Main.exe, no MainInfo.bmd and a matching a.txt.
        static Server Release(out GameFile[] files)
        {
            var s = new Server();
            files = new[] { s.Publish("Main.exe", "main v2"), s.Publish(Info, "info v2"), s.Publish("a.txt", "same") };
            s.Game(10, files);
            s.Write("Main.exe", "main v1");
            s.Write("a.txt", "same");
            return s;
        }

        static ReleaseManifest Update(Server s, Reports reports = null)
        {
            // Blocks on the task and disposes the engine before returning, so each call runs a
            // fresh engine against the same folder and server.
            using (var e = s.Engine()) return e.UpdateAsync(reports, CancellationToken.None, false).GetAwaiter().GetResult();
        }

        [Fact]
        public void UpdateReplacesChangedAndMissingFilesOnly()
        {
            GameFile[] f; var s = Release(out f); var reports = new Reports();
            Assert.Equal(10, Update(s, reports).generation);
            Assert.Equal("main v2", s.Read("Main.exe"));
            Assert.Equal("info v2", s.Read(Info));
            // a.txt already matches the release, so its package is never fetched.
            Assert.DoesNotContain(Server.FileUrl(f[2]), s.Requests);
            // A finished run leaves the installed manifest in place and removes the journal.
            Assert.True(File.Exists(Path.Combine(s.Root, ".evlenia", "installed-manifest.json")));
            Assert.False(File.Exists(Path.Combine(s.Root, ".evlenia", "journal.json")));
            Assert.Equal("ready", reports.Last().phase);
        }

        [Fact]
        public async Task LaunchWhileRunningVerifiesOrWaitsThenUpdates()
        {
            GameFile[] f; var s = Release(out f);
            s.Write("Main.exe", "main v2"); s.Write(Info, "info v2");
            // The folder already matches release 10, so with the game reported as running the
            // engine only verifies and downloads nothing.
            using (var e = s.Engine()) Assert.Equal(10, (await e.PrepareForLaunchAsync(() => true, null, CancellationToken.None)).generation);
            Assert.DoesNotContain(s.Requests, r => r.Contains("/files/"));

            s.Write("Main.exe", "main v1");
            int polls = 0; var reports = new Reports();
            // Trace: the predicate returns true, true, then false on the third call, and the test
            // expects one more call after that, so polls ends at 4; the wait shows as a wait-game
            // report before Main.exe is replaced.
            using (var e = s.Engine()) await e.PrepareForLaunchAsync(() => ++polls < 3, reports, CancellationToken.None);
            Assert.Equal(4, polls);
            Assert.Contains(reports, r => r.phase == "wait-game");
            Assert.Equal("main v2", s.Read("Main.exe"));
        }

        [Fact]
        public void RecoverUndoesAnInterruptedApply()
        {
            GameFile[] f; var s = Release(out f);
            // Rebuilds what an interrupted apply leaves behind: a signed pending manifest, a
            // journal saying Main.exe existed before and MainInfo.bmd did not, a backup of the old
            // Main.exe, and half-written new files.
            s.Write(".evlenia/pending-manifest.json", s.Sign(new ReleaseManifest { schema = 1, release = "r", generation = 10, files = f.ToList() }));
            s.Write(".evlenia/journal.json", "{\"entries\":[{\"path\":\"Main.exe\",\"existed\":true,\"started\":true},{\"path\":\"" + Info + "\",\"existed\":false,\"started\":true}]}");
            s.Write(".evlenia/backup/Main.exe", "main v1");
            s.Write("Main.exe", "main v2 partial");
            s.Write(Info, "info v2");
            using (var e = s.Engine()) e.Recover();
            // Recover puts the backup back for an entry that existed and deletes a file that the
            // journal says did not exist.
            Assert.Equal("main v1", s.Read("Main.exe"));
            Assert.False(File.Exists(Path.Combine(s.Root, Info)));
            Assert.False(File.Exists(Path.Combine(s.Root, ".evlenia", "journal.json")));
        }

        [Fact]
        public void ManifestMustBeSignedAndComplete()
        {
            GameFile[] f; var s = Release(out f);
            // This engine holds another Server's public key, so a manifest signed with this
            // server's key fails as SIGNATURE.
            using (var e = new UpdateEngine(s.Root, new Server().Key, s)) Assert.Equal("SIGNATURE", Server.Fails(() => e.ParseEnvelope(s.Sign(new ReleaseManifest { schema = 1, release = "r", generation = 1, files = f.ToList() }))));
            using (var e = s.Engine())
            {
                // Skip(1) drops Main.exe and the next line drops MainInfo.bmd; either missing file
                // gives MANIFEST.
                Assert.Equal("MANIFEST", Server.Fails(() => e.ParseEnvelope(s.Sign(new ReleaseManifest { schema = 1, release = "r", generation = 1, files = f.Skip(1).ToList() }))));
                Assert.Equal("MANIFEST", Server.Fails(() => e.ParseEnvelope(s.Sign(new ReleaseManifest { schema = 1, release = "r", generation = 1, files = f.Where(x => x.path != Info).ToList() }))));
            }
        }

        [Fact]
        public void FilePathRefusesEscapesAndProtectedNames()
        {
            using (var e = new Server().Engine())
            {
                // A parent escape, a Windows device name and a trailing dot, which Windows strips
                // from names, all give UNSAFE_PATH.
                foreach (string p in new[] { "../x", "Data/NUL.txt", "a.txt." })
                    Assert.Equal("UNSAFE_PATH", Server.Fails(() => e.FilePath(p)));
                // Well-formed paths naming config.ini, the launcher itself or the engine's
                // .evlenia state give PROTECTED_FILE instead.
                foreach (string p in new[] { "config.ini", LauncherUpdate.TargetName, ".evlenia/journal.json" })
                    Assert.Equal("PROTECTED_FILE", Server.Fails(() => e.FilePath(p)));
                // Forward slashes in manifest paths become platform separators under the root.
                Assert.EndsWith(Path.Combine("Data", "Local", "MainInfo.bmd"), e.FilePath(Info));
            }
        }

        [Fact]
        public void OlderReleaseIsRefused()
        {
            GameFile[] f; var s = Release(out f);
            Update(s);
            // After installing generation 10, a fresh engine on the same folder still refuses
            // generation 9, in both the update path and the verify-only path.
            s.Game(9, f);
            Assert.Equal("OLD_RELEASE", Server.Fails(() => Update(s)));
            using (var e = s.Engine()) Assert.Equal("OLD_RELEASE", Server.Fails(() => e.VerifyRunningAsync(null, CancellationToken.None).GetAwaiter().GetResult()));
        }

        [Fact]
        public void BadDownloadsLeaveTheGameAsItWas()
        {
            GameFile[] f; var s = Release(out f);
            byte[] body = s.Bodies[Server.FileUrl(f[1])];
            // Flipping one bit keeps the body length, so the code is HASH; an extra byte changes
            // the length and gives DOWNLOAD; a 404 gives NETWORK.
            byte[] flipped = (byte[])body.Clone(); flipped[flipped.Length - 5] ^= 1;
            s.Bodies[Server.FileUrl(f[1])] = flipped;
            Assert.Equal("HASH", Server.Fails(() => Update(s)));
            s.Bodies[Server.FileUrl(f[1])] = body.Concat(new byte[1]).ToArray();
            Assert.Equal("DOWNLOAD", Server.Fails(() => Update(s)));
            s.Bodies.Remove(Server.FileUrl(f[1]));
            Assert.Equal("NETWORK", Server.Fails(() => Update(s)));
            // Main.exe's own package was intact, yet after three failed runs it is still v1 and
            // MainInfo.bmd was never placed.
            Assert.Equal("main v1", s.Read("Main.exe"));
            Assert.False(File.Exists(Path.Combine(s.Root, Info)));
        }
    }
}
