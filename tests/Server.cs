/*
 * Fakes both sides of an update for the tests. An in-memory origin maps full URLs to response
 * bodies and logs every request, a 2048-bit RSA key signs manifests, and a fresh temporary folder
 * plays the game root. Tests Publish files and Game or Launcher manifests into Bodies, then hand
 * Engine() or the Server itself, as the handler, to the code under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Evlenia
{
    // Serves a release that the test signs, at UpdateEngine.Origin, through the HttpMessageHandler seam.
    sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// Each instance gets a new key, so another Server's Key never verifies this one's
        /// signatures.
        /// </summary>
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
        public readonly Dictionary<string, byte[]> Bodies = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evl-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Public parameters only; the private key stays in rsa.
        /// </summary>
        public string Key { get { return rsa.ToXmlString(false); } }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Lookup uses the whole absolute URL, so keys must start with UpdateEngine.Origin, as
            // FileUrl, Game and Launcher build them.
            string url = request.RequestUri.ToString(); byte[] body;
            Requests.Add(url);
            // Unknown URLs give a 404 with no body; removing an entry from Bodies is how a test
            // makes a download fail.
            if (!Bodies.TryGetValue(url, out body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }

        public string Sign(object payload)
        {
            byte[] p = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            // The signature covers exactly the JSON bytes placed in payload, so any change to
            // those bytes breaks verification.
            return new JavaScriptSerializer().Serialize(new SignedEnvelope { payload = Convert.ToBase64String(p), signature = Convert.ToBase64String(rsa.SignData(p, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        /// <summary>
        /// Assert.Throws requires exactly UpdateFailure, not a subclass, and the test then compares
        /// only its Code.
        /// </summary>
        public static string Fails(Action a) { return Xunit.Assert.Throws<UpdateFailure>(a).Code; }

        /// <summary>
        /// Packages are addressed by the hash of their gzip bytes, so identical content published
        /// twice shares one URL.
        /// </summary>
        public static string FileUrl(GameFile f) { return UpdateEngine.Origin + "/updates/files/" + f.packedSha256 + ".gz"; }

        public GameFile Publish(string path, string text) { return Publish(path, Encoding.UTF8.GetBytes(text)); }
        public GameFile Publish(string path, byte[] content)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(content, 0, content.Length);
            byte[] packed = ms.ToArray();
            // size and sha256 describe the unpacked content; packedSize and packedSha256 describe
            // the gzip body actually served.
            var f = new GameFile { path = path, size = content.Length, sha256 = UpdateEngine.HashBytes(content), packedSize = packed.Length, packedSha256 = UpdateEngine.HashBytes(packed) };
            Bodies[FileUrl(f)] = packed;
            return f;
        }

        public void Game(long generation, params GameFile[] files)
        {
            // Replaces any earlier client manifest; the release is named from the generation, so
            // generation 10 gives r10.
            Bodies[UpdateEngine.Origin + "/updates/client-manifest.json"] = Encoding.UTF8.GetBytes(Sign(new ReleaseManifest { schema = 1, release = "r" + generation, generation = generation, files = files.ToList() }));
        }

        public void Launcher(long generation, GameFile file)
        {
            Bodies[UpdateEngine.Origin + "/updates/launcher-manifest.json"] = Encoding.UTF8.GetBytes(Sign(new LauncherRelease { schema = 1, generation = generation, version = "v" + generation, file = file }));
        }

        /// <summary>
        /// Each call makes a new engine on the same Root, Key and handler.
        /// </summary>
        public UpdateEngine Engine() { return new UpdateEngine(Root, Key, this); }
        public string Read(string relative) { return File.ReadAllText(Path.Combine(Root, relative)); }
        public void Write(string relative, string text)
        {
            string full = Path.Combine(Root, relative);
            // Creates parent folders so that nested paths such as .evlenia/backup/Main.exe can be
            // written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }
    }

    // Records reports as they come; Progress<T> would post them later.
    sealed class Reports : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        /// <summary>
        /// Adds on the calling thread, so the list is complete and in order when the awaited call
        /// returns.
        /// </summary>
        public void Report(UpdateProgress value) { Add(value); }
    }
}
