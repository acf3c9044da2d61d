using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dalsatra.Launcher.Core;
using Xunit;

// Tests share the settings file, the launcher.json beside the exe and the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalsatra.Launcher.Tests
{
    /// <summary>A publication folder served by the update-server stand-in on 127.0.0.1.</summary>
    public sealed class Publication : IDisposable
    {
        public readonly string Root = Temp.Dir();
        public readonly string Url = $"http://127.0.0.1:{Temp.FreePort()}/";
        private readonly UpdateServer.UpdateServer server;

        public Publication()
        {
            server = new UpdateServer.UpdateServer(Root, Url);
            server.Start();
        }

        /// <summary>Writes a build's files into channels/channel/build and returns that folder.</summary>
        public string Publish(string channel, string build, params (string Path, string Text)[] files)
        {
            var dir = Path.Combine(Root, "channels", channel, build);
            Directory.CreateDirectory(dir);
            foreach (var f in files)
            {
                var path = Path.Combine(dir, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, f.Text);
            }
            return dir;
        }

        /// <summary>An engine as MainViewModel builds it, for this server.</summary>
        public LauncherEngine Engine(string gameDir, string channel = "stable")
            => new LauncherEngine(new LauncherConfig { UpdateUrl = Url }, new Settings { GameDir = gameDir, Channel = channel });

        public void Dispose() => server.Dispose();
    }

    public static class Temp
    {
        public static string Dir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dalsatra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
