/*
 * Tests LauncherUpdate's self-update steps against the fake Server. PrepareAsync fetches and
 * checks the signed launcher manifest and stages a newer launcher, InstallCandidate swaps the
 * staged launcher in, Acknowledge records the running build's hash, and Parse enforces the
 * manifest rules. All work files sit under .evlenia/launcher-update in the Server's temporary
 * root.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Evlenia
{
    public class LauncherTests
    {
        /// <summary>
        /// Far enough above MinimumGeneration that Generation - 1 is still valid, so that case
        /// fails as OLD_RELEASE rather than MANIFEST.
        /// </summary>
        const long Generation = LauncherUpdate.MinimumGeneration + 100;
        /// <summary>
        /// Different lengths and contents, so any mix-up between the old and new launcher shows in
        /// the text read back.
        /// </summary>
        static readonly string Old = new string('o', 2048), New = new string('n', 3000);

        static Server Released(string content, long generation)
        {
            var s = new Server();
            s.Launcher(generation, s.Publish(LauncherUpdate.TargetName, content));
            return s;
        }

        /// <summary>
        /// True means a newer launcher was staged; false means the installed one already matches
        /// the release.
        /// </summary>
        static bool Prepare(Server s) { return LauncherUpdate.PrepareAsync(s.Root, s.Key, CancellationToken.None, s).GetAwaiter().GetResult(); }
        static string Work(Server s, string name) { return Path.Combine(s.Root, ".evlenia", "launcher-update", name); }

        [Fact]
        public void PrepareCachesANewerLauncherAndRecordsAMatchingOne()
        {
            var s = Released(New, Generation);
            s.Write(LauncherUpdate.TargetName, Old);
            Assert.True(Prepare(s));
            // The candidate is cached under the SHA-256 of its content; hashing the UTF-8 bytes
            // matches how Publish hashed it.
            Assert.Equal(New, File.ReadAllText(Work(s, UpdateEngine.HashBytes(System.Text.Encoding.UTF8.GetBytes(New)) + ".exe")));
            Assert.True(File.Exists(Work(s, "pending.json")));
            Assert.False(File.Exists(Work(s, "installed.json")));

            // Once the folder holds the released build, Prepare stages nothing and records it as
            // installed.
            s.Write(LauncherUpdate.TargetName, New);
            Assert.False(Prepare(s));
            Assert.True(File.Exists(Work(s, "installed.json")));
        }

        [Fact]
        public void InstallCandidateReplacesTheLauncherAndKeepsThePrevious()
        {
            var s = Released(New, Generation);
            s.Write(LauncherUpdate.TargetName, Old);
            Prepare(s);
            LauncherUpdate.InstallCandidate(s.Root, s.Key);
            Assert.Equal(New, s.Read(LauncherUpdate.TargetName));
            Assert.Equal(Old, File.ReadAllText(Work(s, "previous-launcher.exe")));
            // A second install keeps previous-launcher.exe as the old build instead of overwriting
            // it with the new one.
            LauncherUpdate.InstallCandidate(s.Root, s.Key);
            Assert.Equal(New, s.Read(LauncherUpdate.TargetName));
            Assert.Equal(Old, File.ReadAllText(Work(s, "previous-launcher.exe")));
        }

        [Fact]
        public void AcknowledgeWritesTheRunningHashForAValidNonceOnly()
        {
            var s = new Server();
            string nonce = Guid.NewGuid().ToString("N");
            LauncherUpdate.Acknowledge(s.Root, nonce);
            // The ack holds the hash of the assembly that contains LauncherUpdate, that is, of the
            // running launcher code.
            Assert.Equal(UpdateEngine.HashFile(typeof(LauncherUpdate).Assembly.Location), File.ReadAllText(Work(s, "ack-" + nonce + ".txt")));
            // These keep the 32-character length but add a path escape, then use upper case; the
            // test expects neither to leave a second ack file.
            LauncherUpdate.Acknowledge(s.Root, "../" + nonce.Substring(3));
            LauncherUpdate.Acknowledge(s.Root, nonce.ToUpperInvariant());
            Assert.Single(Directory.GetFiles(Path.Combine(s.Root, ".evlenia", "launcher-update"), "ack-*"));
        }

        [Fact]
        public void ManifestRulesAndDowngrades()
        {
            var s = Released(New, Generation);
            var good = s.Publish(LauncherUpdate.TargetName, New);
            // Signed by s but checked against another Server's key.
            Assert.Equal("SIGNATURE", Server.Fails(() => LauncherUpdate.Parse(s.Sign(new LauncherRelease { schema = 1, generation = Generation, version = "v", file = good }), new Server().Key)));
            var renamed = s.Publish("Other.exe", New);
            // The launcher file must be named TargetName, so Other.exe gives MANIFEST, as does a
            // generation below MinimumGeneration.
            Assert.Equal("MANIFEST", Server.Fails(() => LauncherUpdate.Parse(s.Sign(new LauncherRelease { schema = 1, generation = Generation, version = "v", file = renamed }), s.Key)));
            Assert.Equal("MANIFEST", Server.Fails(() => LauncherUpdate.Parse(s.Sign(new LauncherRelease { schema = 1, generation = LauncherUpdate.MinimumGeneration - 1, version = "v", file = good }), s.Key)));

            s.Write(LauncherUpdate.TargetName, New);
            Assert.False(Prepare(s));
            // With Generation recorded as installed, a lower generation gives OLD_RELEASE, and so
            // does the same generation with different content.
            s.Launcher(Generation - 1, good);
            Assert.Equal("OLD_RELEASE", Server.Fails(() => Prepare(s)));
            s.Launcher(Generation, s.Publish(LauncherUpdate.TargetName, Old));
            Assert.Equal("OLD_RELEASE", Server.Fails(() => Prepare(s)));
        }
    }
}
