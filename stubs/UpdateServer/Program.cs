// Stand-in for the update server behind UpdateEngine.Origin, which is the maker's and cannot be had.
// It publishes a release folder once at start, signs both manifests with the private half of
// src/updates-public-key.xml, and answers GET over TLS 1.2 on 127.0.0.1:443.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Evlenia
{
    public static class UpdateServer
    {
        static readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 20000000 };

        public static int Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("usage: UpdateServer.exe <release-folder> <certificate.pfx>"); return 2; }
            string folder = Path.GetFullPath(args[0]);
            // A restart publishes a newer release: the client refuses older generations.
            long generation = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates-private-key.xml")));
            var files = new List<GameFile>();
            foreach (string full in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                GameFile file = Publish(full.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), File.ReadAllBytes(full));
                if (file.path == LauncherUpdate.TargetName)
                    Served["/updates/launcher-manifest.json"] = Sign(rsa, new LauncherRelease { schema = 1, generation = generation, version = generation.ToString(), file = file });
                else files.Add(file);
            }
            Served["/updates/client-manifest.json"] = Sign(rsa, new ReleaseManifest { schema = 1, release = generation.ToString(), generation = generation, files = files });
            var certificate = new X509Certificate2(args[1], "");
            var listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            Console.WriteLine("Serving {0} files of {1} as generation {2} on 127.0.0.1:443", files.Count, folder, generation);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Answer(client, certificate));
            }
        }

        static GameFile Publish(string path, byte[] content)
        {
            var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(content, 0, content.Length);
            byte[] bytes = packed.ToArray();
            var file = new GameFile { path = path, size = content.Length, sha256 = UpdateEngine.HashBytes(content), packedSize = bytes.Length, packedSha256 = UpdateEngine.HashBytes(bytes) };
            Served["/updates/files/" + file.packedSha256 + ".gz"] = bytes;
            return file;
        }

        // The envelope the client parses: base64 of the UTF-8 JSON and its PKCS#1 v1.5 SHA-256 signature.
        static byte[] Sign(RSACryptoServiceProvider rsa, object manifest)
        {
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(manifest));
            var envelope = new SignedEnvelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) };
            return Encoding.UTF8.GetBytes(Json.Serialize(envelope));
        }

        static void Answer(TcpClient client, X509Certificate2 certificate)
        {
            try
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var head = new StringBuilder();
                    for (int b; !head.ToString().EndsWith("\r\n\r\n") && head.Length < 8192 && (b = tls.ReadByte()) >= 0;) head.Append((char)b);
                    string[] request = head.ToString().Split(' ');
                    byte[] body = null;
                    bool found = request.Length > 2 && request[0] == "GET" && Served.TryGetValue(request[1], out body);
                    body = body ?? new byte[0];
                    byte[] status = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    tls.Write(status, 0, status.Length);
                    tls.Write(body, 0, body.Length);
                    Console.WriteLine("{0} {1}", found ? 200 : 404, request.Length > 1 ? request[1] : "?");
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }
    }
}
