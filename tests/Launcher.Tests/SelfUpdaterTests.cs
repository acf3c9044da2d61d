/*
 * Checks the launcher's self-update cycle against a Launcher.exe published under the server's
 * launcher folder. CheckAsync returns null while the published file equals the local exe, and
 * returns update info once it differs. ApplyAsync then downloads that file, reporting progress
 * through a callback, and swaps it in. It keeps the previous exe as exe.old until CleanupOldFiles
 * removes it. A download whose hash does not match the info must leave the exe as it was.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalsatra.Launcher.Core;
using Xunit;

namespace Dalsatra.Launcher.Tests
{
    public class SelfUpdaterTests
    {
        private static string PublishLauncher(Publication pub, string from)
        {
            var published = Path.Combine(pub.Root, "launcher", "Launcher.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(published));
            // Overwrites any earlier copy, so one test can publish a second, different launcher in
            // the same place.
            File.Copy(from, published, true);
            return published;
        }

        [Fact]
        public async Task ADifferentPublishedLauncherReplacesTheExe()
        {
            using var pub = new Publication();
            var current = typeof(Game.Program).Assembly.Location;
            var published = PublishLauncher(pub, current);
            var exe = Path.Combine(Temp.Dir(), "Launcher.exe");
            File.Copy(current, exe);
            using var client = new UpdateClient(pub.Url);

            // The published file has the same bytes as the local exe, so no update is offered.
            Assert.Null(await SelfUpdater.CheckAsync(client, exe, CancellationToken.None));

            PublishLauncher(pub, typeof(UpdateServer.UpdateServer).Assembly.Location);
            var info = await SelfUpdater.CheckAsync(client, exe, CancellationToken.None);
            Assert.NotNull(info);
            long bytes = 0;
            // The callback adds up each reported chunk, so the total can be compared with the
            // published size.
            await SelfUpdater.ApplyAsync(client, info, exe, n => bytes += n, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(published), File.ReadAllBytes(exe));
            Assert.Equal(File.ReadAllBytes(current), File.ReadAllBytes(exe + ".old"));
            Assert.Equal(info.Size, bytes);

            SelfUpdater.CleanupOldFiles(exe);
            Assert.False(File.Exists(exe + ".old"));
        }

        [Fact]
        public async Task ADownloadThatDoesNotMatchThePublishedHashLeavesTheExe()
        {
            using var pub = new Publication();
            PublishLauncher(pub, typeof(Game.Program).Assembly.Location);
            var exe = Path.Combine(Temp.Dir(), "Launcher.exe");
            File.WriteAllText(exe, "old");
            using var client = new UpdateClient(pub.Url);
            var info = await SelfUpdater.CheckAsync(client, exe, CancellationToken.None);
            // The published hash is overwritten so that it no longer matches the bytes the server
            // sends.
            info.Sha256 = new string('0', 64);

            await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdater.ApplyAsync(client, info, exe, _ => { }, CancellationToken.None));
            Assert.Equal("old", File.ReadAllText(exe));
            // No partly written exe.new may be left beside the exe after the hash check fails.
            Assert.False(File.Exists(exe + ".new"));
        }
    }
}
