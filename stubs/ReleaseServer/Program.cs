// Stand-in for the publisher's release server: publishes a folder as a signed release on
// http://127.0.0.1:<port>/ only. The folder holds files/ (the game), launcher/ (published with
// --launcher-version), voices/<lang>.tpa and news.txt. The release is signed with this program's
// own key, which the launcher does not trust: only a try-build copy gets past the check.
// Usage: ReleaseServer FOLDER [--port 8080] [--key server-key.xml] [--sequence N]
//        [--launcher-version V] [--default-voice LANG] [--languages en,de]
//        [--exe renroTro.exe] [--login-host 127.0.0.1] [--login-port 7000]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Launcher.Engine.Manifest;
using Launcher.Engine.Signing;
using Launcher.Engine.Sync;
using Launcher.Engine.Util;

namespace ReleaseServer
{
    internal static class Program
    {
        // sha256 -> local file, and path -> (content type, body) for everything else served.
        private static readonly Dictionary<string, string> Blobs = new Dictionary<string, string>();
        private static readonly Dictionary<string, Tuple<string, byte[]>> Pages = new Dictionary<string, Tuple<string, byte[]>>();

        private static int Main(string[] args)
        {
            var opt = new Dictionary<string, string>();
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && i + 1 < args.Length) opt[args[i].Substring(2)] = args[++i];
                else rest.Add(args[i]);
            }
            string folder = rest.Count == 1 ? rest[0] : null;
            if (folder == null || !Directory.Exists(folder))
            {
                Console.Error.WriteLine("usage: ReleaseServer FOLDER [--port N] [--key FILE] [--sequence N] [--launcher-version V]\n" +
                                        "       [--default-voice LANG] [--languages a,b] [--exe NAME] [--login-host HOST] [--login-port N]");
                return 2;
            }
            string Opt(string name, string fallback) => opt.TryGetValue(name, out string v) ? v : fallback;
            string self = "http://127.0.0.1:" + int.Parse(Opt("port", "8080")) + "/";

            var m = new ReleaseManifest
            {
                Schema = 1,
                // Now in Unix seconds, so a restarted server publishes a newer release.
                Sequence = long.Parse(Opt("sequence", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString())),
                Released = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Mirrors = new List<string> { self },
                Game = new GameInfo
                {
                    Exe = Opt("exe", "renroTro.exe"),
                    LoginHost = Opt("login-host", "127.0.0.1"),
                    LoginPort = int.Parse(Opt("login-port", "7000")),
                },
                Links = new LinkInfo { Homepage = self, News = self + "news.txt" },
                Files = Scan(Path.Combine(folder, "files")),
                Languages = opt.ContainsKey("languages") ? opt["languages"].Split(',').ToList() : null,
            };
            if (opt.ContainsKey("launcher-version"))
                m.Launcher = new LauncherInfo { Version = opt["launcher-version"], Files = Scan(Path.Combine(folder, "launcher")) };
            string voices = Path.Combine(folder, "voices");
            if (Directory.Exists(voices) && Directory.GetFiles(voices, "*.tpa").Length > 0)
            {
                // Every pack installs at the one path the launcher protects by default.
                m.Voices = new VoiceCatalog
                {
                    Default = Opt("default-voice", null),
                    Packs = Directory.GetFiles(voices, "*.tpa").OrderBy(f => f, StringComparer.Ordinal).Select(f =>
                    {
                        ManifestFile e = Entry(f, VoiceSync.DefaultPath);
                        return new VoicePack { Lang = Path.GetFileNameWithoutExtension(f), Path = e.Path, Size = e.Size, Sha256 = e.Sha256 };
                    }).ToList(),
                };
            }
            try
            {
                ManifestValidator.Validate(m);
            }
            catch (ManifestException ex)
            {
                Console.Error.WriteLine("ReleaseServer: the release is not valid: " + ex.Message);
                return 1;
            }

            // The key file is the XML of the private key; the public half goes beside it as the
            // TrustedKey JSON that try-build takes.
            string keyFile = Opt("key", "server-key.xml");
            RSA key = ReleaseSigner.CreateKey();
            if (File.Exists(keyFile)) key.FromXmlString(File.ReadAllText(keyFile));
            else File.WriteAllText(keyFile, key.ToXmlString(true));
            File.WriteAllBytes(keyFile + ".pub.json", Json.ToBytes(ReleaseSigner.PublicKeyOf(key, "release-server")));

            // The signature covers exactly the bytes served as release.json.
            byte[] raw = Json.ToBytes(m);
            Pages["release.json"] = Tuple.Create("application/json", raw);
            Pages["release.json.sig"] = Tuple.Create("application/octet-stream", ReleaseSigner.Sign(raw, key));
            string news = Path.Combine(folder, "news.txt");
            if (File.Exists(news)) Pages["news.txt"] = Tuple.Create("text/plain; charset=utf-8", File.ReadAllBytes(news));
            Pages[""] = Tuple.Create("text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                "<!DOCTYPE html><title>renroTro</title><h1>renroTro</h1><p>Release " + m.Sequence +
                " is published here by the release server stand-in.</p>"));

            var listener = new HttpListener();
            listener.Prefixes.Add(self);
            listener.Start();
            Console.WriteLine("ReleaseServer: release " + m.Sequence + " of " + Path.GetFullPath(folder) + " on " + self);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                // Downloader fetches several ranges at once.
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private static List<ManifestFile> Scan(string dir)
        {
            if (!Directory.Exists(dir)) return new List<ManifestFile>();
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Entry(f, f.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))).ToList();
        }

        private static ManifestFile Entry(string file, string path)
        {
            string sha = Hashing.Sha256File(file, null, CancellationToken.None);
            Blobs[sha] = file;
            return new ManifestFile { Path = path, Size = new FileInfo(file).Length, Sha256 = sha };
        }

        private static void Serve(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;
            string path = req.Url.AbsolutePath.TrimStart('/');
            try
            {
                Tuple<string, byte[]> page;
                string blob;
                if (req.HttpMethod != "GET")
                {
                    res.StatusCode = 405;
                }
                else if (Pages.TryGetValue(path, out page))
                {
                    res.ContentType = page.Item1;
                    res.ContentLength64 = page.Item2.Length;
                    res.OutputStream.Write(page.Item2, 0, page.Item2.Length);
                }
                else if (path.StartsWith("blobs/") && Blobs.TryGetValue(path.Substring(6), out blob))
                {
                    SendBlob(req.Headers["Range"], res, blob);
                }
                else
                {
                    res.StatusCode = 404;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is HttpListenerException)
            {
                // The client went away mid-body; nothing is left to answer.
            }
            finally
            {
                string range = req.Headers["Range"];
                Console.WriteLine(req.HttpMethod + " " + req.RawUrl + (range != null ? " " + range : "") + " " + res.StatusCode);
                try { res.Close(); } catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is InvalidOperationException) { }
            }
        }

        private static void SendBlob(string range, HttpListenerResponse res, string file)
        {
            using (var fs = File.OpenRead(file))
            {
                long size = fs.Length, from = 0, to = size - 1;
                if (range != null)
                {
                    // One "bytes=a-b" or "bytes=a-" range, as Downloader sends it.
                    string[] ab = range.StartsWith("bytes=") ? range.Substring(6).Split('-') : new string[0];
                    if (ab.Length != 2 || !long.TryParse(ab[0], out from) ||
                        (ab[1].Length > 0 && !long.TryParse(ab[1], out to)) || from > to || from >= size)
                    {
                        res.StatusCode = 416;
                        res.AddHeader("Content-Range", "bytes */" + size);
                        return;
                    }
                    to = Math.Min(to, size - 1);
                    res.StatusCode = 206;
                    res.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + size);
                }
                res.ContentType = "application/octet-stream";
                res.ContentLength64 = to - from + 1;
                fs.Position = from;
                var buffer = new byte[64 * 1024];
                for (long left = to - from + 1; left > 0; )
                {
                    int read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read == 0) throw new IOException(file + " shrank while being served");
                    res.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }
    }
}
