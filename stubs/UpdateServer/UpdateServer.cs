// Stand-in for the update server (not to be had here): serves a publication folder over HTTP with
// the protocol that the launcher's UpdateClient speaks. Channel info and manifests are computed from
// the folders on each request.
//   news.json                          optional, served as is
//   launcher/<file>.exe                optional, the published launcher
//   channels/<channel>/<build>/...     one folder per build (names sort in time order), its game
//                                      files and an optional notes.txt
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Dalsatra.UpdateServer
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly string root;
        private readonly HttpListener listener = new HttpListener();

        public UpdateServer(string root, string prefix)
        {
            this.root = Path.GetFullPath(root);
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Dispose() => listener.Close();

        private void Handle(HttpListenerContext ctx)
        {
            var response = ctx.Response;
            try
            {
                var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                var file = FileFor(path);
                var json = file == null ? JsonFor(path) : null;
                if (file != null && File.Exists(file))
                {
                    response.ContentLength64 = new FileInfo(file).Length;
                    using (var s = File.OpenRead(file)) s.CopyTo(response.OutputStream);
                }
                else if (json != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else response.StatusCode = 404;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try { response.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>The file a path serves as is, or null when the path is not a file's.</summary>
        private string FileFor(string path)
        {
            var parts = path.Split('/');
            if (path == "news.json" || parts.Length == 2 && parts[0] == "launcher")
                return Path.Combine(root, path);
            if (parts.Length > 4 && parts[0] == "channels" && parts[3] == "files")
                return Path.Combine(root, "channels", parts[1], parts[2], string.Join("/", parts.Skip(4)));
            return null;
        }

        private string JsonFor(string path)
        {
            var parts = path.Split('/');
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            if (path == "status.json")
                return serializer.Serialize(new
                {
                    Ok = true,
                    Server = "UpdateServer",
                    Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    Channels = Directory.Exists(Path.Combine(root, "channels"))
                        ? Directory.GetDirectories(Path.Combine(root, "channels"))
                            .Where(d => Directory.GetDirectories(d).Length > 0).Select(Path.GetFileName).ToArray()
                        : new string[0],
                });
            if (path == "launcher.json")
            {
                var exe = Directory.Exists(Path.Combine(root, "launcher"))
                    ? Directory.GetFiles(Path.Combine(root, "launcher"), "*.exe").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()
                    : null;
                return exe == null ? null : serializer.Serialize(new
                {
                    Version = AssemblyName.GetAssemblyName(exe).Version.ToString(),
                    Sha256 = Sha256(exe),
                    Size = new FileInfo(exe).Length,
                    Url = "launcher/" + Path.GetFileName(exe),
                });
            }
            if (parts.Length == 2 && parts[0] == "channels" && parts[1].EndsWith(".json"))
            {
                var channel = parts[1].Substring(0, parts[1].Length - ".json".Length);
                var builds = Builds(channel);
                if (builds.Length == 0) return null;
                var newest = builds[builds.Length - 1];
                var files = GameFiles(newest);
                var build = Path.GetFileName(newest);
                return serializer.Serialize(new
                {
                    Channel = channel,
                    Build = build,
                    Date = Date(newest),
                    Notes = Notes(newest),
                    Exe = Exe(newest),
                    TotalSize = files.Sum(f => new FileInfo(f).Length),
                    FileCount = files.Length,
                    Manifest = $"channels/{channel}/{build}/manifest.json",
                    Files = $"channels/{channel}/{build}/files/",
                    Changelog = builds.Reverse().Select(b => new { Build = Path.GetFileName(b), Date = Date(b), Notes = Notes(b) }).ToArray(),
                });
            }
            if (parts.Length == 4 && parts[0] == "channels" && parts[3] == "manifest.json")
            {
                var dir = Path.Combine(root, "channels", parts[1], parts[2]);
                if (!Directory.Exists(dir)) return null;
                return serializer.Serialize(new
                {
                    Build = parts[2],
                    Date = Date(dir),
                    Exe = Exe(dir),
                    Files = GameFiles(dir).Select(f => new
                    {
                        Path = f.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                        Size = new FileInfo(f).Length,
                        Sha256 = Sha256(f),
                    }).ToArray(),
                });
            }
            return null;
        }

        /// <summary>Build folders of a channel, oldest first.</summary>
        private string[] Builds(string channel)
        {
            var dir = Path.Combine(root, "channels", channel);
            return Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal).ToArray() : new string[0];
        }

        /// <summary>Every file of a build but its notes.txt.</summary>
        private static string[] GameFiles(string build)
            => Directory.GetFiles(build, "*", SearchOption.AllDirectories)
                .Where(f => f != Path.Combine(build, "notes.txt")).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        private static string Date(string build) => Directory.GetLastWriteTimeUtc(build).ToString("o");

        private static string Notes(string build)
        {
            var notes = Path.Combine(build, "notes.txt");
            return File.Exists(notes) ? File.ReadAllText(notes, Encoding.UTF8) : null;
        }

        private static string Exe(string build)
            => Directory.GetFiles(build, "*.exe").OrderBy(f => f, StringComparer.Ordinal).Select(Path.GetFileName).FirstOrDefault();

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("UpdateServer.exe <folder publikacji> [prefiks, domyślnie http://localhost:7780/]");
                return 1;
            }
            var prefix = args.Length > 1 ? args[1] : "http://localhost:7780/";
            using (var server = new UpdateServer(args[0], prefix))
            {
                server.Start();
                Console.WriteLine($"Serwer aktualizacji: {prefix} z folderu {Path.GetFullPath(args[0])}; Ctrl+C kończy.");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
