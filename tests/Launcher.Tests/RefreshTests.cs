/*
 * Runs RefreshAsync without installing anything and checks the status it reports in three cases: a
 * reachable server with an empty game folder, a channel the server does not publish, and no server
 * at all. The first case also checks the download plan, the news and the channel list that come
 * back from the same call. Each engine is built from a LauncherConfig URL and from Settings that
 * give a fresh game folder and a channel.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalsatra.Launcher.Core;
using Xunit;

namespace Dalsatra.Launcher.Tests
{
    public class RefreshTests
    {
        [Fact]
        public async Task AnEmptyFolderGetsAPlanOfEveryFileWithNewsAndChannels()
        {
            using var pub = new Publication();
            // Three bytes plus five bytes give the 8 that DownloadBytes must report below.
            pub.Publish("stable", "20260101-000000", ("Game.exe", "exe"), ("data/a.bin", "12345"));
            pub.Publish("beta", "20260102-000000", ("Game.exe", "beta"));
            // A channel folder with no build inside must be left out of the server's channel list,
            // which leaves only beta and stable.
            Directory.CreateDirectory(Path.Combine(pub.Root, "channels", "empty"));
            File.WriteAllText(Path.Combine(pub.Root, "news.json"), "[{\"Title\":\"Nowa mapa\",\"Tag\":\"mapa\"}]");

            using var engine = pub.Engine(Temp.Dir());
            var r = await engine.RefreshAsync(false, CancellationToken.None);

            Assert.Equal(EngineStatus.NotInstalled, r.Status);
            // Every published file is planned, in this order, with forward-slash paths even for
            // subfolders.
            Assert.Equal(new[] { "Game.exe", "data/a.bin" }, r.Plan.ToDownload.Select(f => f.Path));
            Assert.Equal(8, r.Plan.DownloadBytes);
            Assert.Equal("Nowa mapa", Assert.Single(r.News).Title);
            // The list is sorted here, so the test does not depend on the order the server returns
            // channels in.
            Assert.Equal(new[] { "beta", "stable" }, r.Server.Channels.OrderBy(c => c));
            // The engine's default channel is stable, so its single build is the one reported.
            Assert.Equal("20260101-000000", r.Channel.Build);
        }

        [Fact]
        public async Task AChannelWithNoBuildIsNoChannel()
        {
            using var pub = new Publication();
            pub.Publish("stable", "20260101-000000", ("Game.exe", "exe"));

            // The settings ask for beta, which this server does not publish at all.
            using var engine = pub.Engine(Temp.Dir(), "beta");
            var r = await engine.RefreshAsync(false, CancellationToken.None);

            Assert.Equal(EngineStatus.NoChannel, r.Status);
            Assert.False(r.CanPlay);
        }

        [Fact]
        public async Task NoServerAndNothingInstalledIsOfflineNotInstalled()
        {
            // FreePort releases the port before returning, so nothing listens on it and the
            // request fails.
            using var engine = new LauncherEngine(new LauncherConfig { UpdateUrl = $"http://127.0.0.1:{Temp.FreePort()}/" },
                new Settings { GameDir = Temp.Dir(), Channel = "stable" });
            var r = await engine.RefreshAsync(false, CancellationToken.None);

            Assert.Equal(EngineStatus.OfflineNotInstalled, r.Status);
            Assert.False(string.IsNullOrEmpty(r.Error));
            Assert.False(r.CanPlay);
        }
    }
}
