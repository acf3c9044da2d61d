using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalsatra.Launcher.Core;
using Xunit;

namespace Dalsatra.Launcher.Tests
{
    public class InstallTests
    {
        private static Task<RefreshResult> Refresh(LauncherEngine engine, bool fullVerify = false)
            => engine.RefreshAsync(fullVerify, CancellationToken.None);

        /// <summary>What the INSTALUJ button does: install the last plan, then refresh.</summary>
        private static async Task<RefreshResult> Install(LauncherEngine engine)
        {
            // The plan comes from a quick refresh. The final refresh checks the result.
            var r = await Refresh(engine);
            await engine.InstallAsync(r.Plan, CancellationToken.None);
            return await Refresh(engine);
        }

        [Fact]
        public async Task InstallMakesTheFolderReadyAndPlayableWithoutTheServer()
        {
            var pub = new Publication();
            var build = pub.Publish("stable", "20260101-000000", ("Game.exe", "exe"), ("data/a.bin", "12345"));
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);

            var r = await Install(engine);
            Assert.Equal(EngineStatus.Ready, r.Status);
            Assert.Equal("20260101-000000", r.Installed.Build);
            foreach (var f in new[] { "Game.exe", "data/a.bin" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(build, f)), File.ReadAllBytes(Path.Combine(dir, f)));

            // With the server gone, the installed game must still be playable, with status
            // Offline.
            pub.Dispose();
            r = await Refresh(engine);
            Assert.Equal(EngineStatus.Offline, r.Status);
            Assert.True(r.CanPlay);
        }

        [Fact]
        public async Task AnUpdateFetchesTheChangedFileAndDeletesTheRemovedOne()
        {
            using var pub = new Publication();
            pub.Publish("stable", "20260101-000000", ("Game.exe", "exe"), ("a.txt", "1"), ("old.txt", "old"));
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);
            await Install(engine);
            pub.Publish("stable", "20260102-000000", ("Game.exe", "exe"), ("a.txt", "2"));

            var r = await Refresh(engine);
            Assert.Equal(EngineStatus.UpdateAvailable, r.Status);
            Assert.Equal("a.txt", Assert.Single(r.Plan.ToDownload).Path);
            Assert.Equal("old.txt", Assert.Single(r.Plan.ToDelete));

            await engine.InstallAsync(r.Plan, CancellationToken.None);
            r = await Refresh(engine);
            Assert.Equal(EngineStatus.Ready, r.Status);
            Assert.Equal("20260102-000000", r.Installed.Build);
            Assert.Equal("2", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
        }

        [Fact]
        public async Task ACancelledDownloadKeepsWhatCameAndResumes()
        {
            using var pub = new Publication();
            var build = pub.Publish("stable", "20260101-000000", ("a.txt", "first"));
            // 16 MiB of seeded random data makes the download slow enough to cancel after the
            // first file. The manifest lists a.txt before big.bin, so a.txt is staged and big.bin
            // is not finished.
            var big = new byte[16 * 1024 * 1024];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(build, "big.bin"), big);
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);
            var r = await Refresh(engine);

            using var cts = new CancellationTokenSource();
            var watcher = Task.Run(() =>
            {
                // The 30000 ms cap means a stuck test cancels anyway instead of hanging.
                SpinWait.SpinUntil(() => engine.Progress.Phase == Phase.Downloading && engine.Progress.FilesDone >= 1, 30000);
                cts.Cancel();
            });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.InstallAsync(r.Plan, cts.Token));
            await watcher;
            Assert.True(File.Exists(Path.Combine(dir, ".dalsatra", "download", "a.txt")));
            // A cancelled download applies nothing and writes no state.
            Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
            Assert.False(engine.Installer.IsInstalled);

            // Fetched again, the changed file would no longer match the plan.
            File.WriteAllText(Path.Combine(build, "a.txt"), "FIRST");
            await engine.InstallAsync(r.Plan, CancellationToken.None);
            // Restored so the verifying refresh sees the same build as the plan.
            File.WriteAllText(Path.Combine(build, "a.txt"), "first");
            Assert.Equal(EngineStatus.Ready, (await Refresh(engine)).Status);
            // big.bin is fetched in full on the resumed run.
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "big.bin")));
        }

        [Fact]
        public async Task OnlyTheFullVerificationFindsAFileAlteredBehindTheCache()
        {
            using var pub = new Publication();
            pub.Publish("stable", "20260101-000000", ("Game.exe", "exe"), ("a.txt", "aaaa"));
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);
            await Install(engine);
            // Mono sets write times to the microsecond only, so the cache is made to hold a whole
            // second first, the way a new build whose files already match is recorded.
            var path = Path.Combine(dir, "a.txt");
            var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, written);
            // With nothing to download, Apply only re-records the state, which stores the
            // whole-second write time.
            engine.Installer.Apply((await Refresh(engine)).Plan, null);
            // Same size (4 bytes) and the same write time, so the quick check trusts the cache.
            File.WriteAllText(path, "bbbb");
            File.SetLastWriteTimeUtc(path, written);

            // The quick check misses the change; only the full verify below finds it.
            Assert.Equal(EngineStatus.Ready, (await Refresh(engine)).Status);
            var r = await Refresh(engine, fullVerify: true);
            Assert.Equal(EngineStatus.UpdateAvailable, r.Status);
            Assert.Equal("a.txt", Assert.Single(r.Plan.ToDownload).Path);

            await engine.InstallAsync(r.Plan, CancellationToken.None);
            Assert.Equal(EngineStatus.Ready, (await Refresh(engine, fullVerify: true)).Status);
            Assert.Equal("aaaa", File.ReadAllText(path));
        }

        [Fact]
        public async Task TheNextRefreshFinishesAnApplyInterruptedAfterItsJournal()
        {
            using var pub = new Publication();
            pub.Publish("stable", "20260101-000000", ("a.txt", "1"), ("old.txt", "old"));
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);
            await Install(engine);
            pub.Publish("stable", "20260102-000000", ("a.txt", "2"));
            var r = await Refresh(engine);
            // Download only, leaving the files staged as they would be when Apply is interrupted.
            await engine.Installer.DownloadAsync(engine.Client, r.Plan, engine.Progress, CancellationToken.None);
            // Apply writes this journal before it moves anything.
            Json.WriteFileAtomic(Path.Combine(dir, ".dalsatra", "apply.json"), r.Plan);

            // This refresh is expected to finish the journaled apply before it plans.
            r = await Refresh(engine);
            Assert.Equal(EngineStatus.Ready, r.Status);
            Assert.Equal("20260102-000000", r.Installed.Build);
            Assert.Equal("2", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
            Assert.False(File.Exists(Path.Combine(dir, ".dalsatra", "apply.json")));
        }

        [Fact]
        public async Task AFileHeldByTheGameStopsTheApplyBeforeAnyChange()
        {
            using var pub = new Publication();
            pub.Publish("stable", "20260101-000000", ("a.txt", "1"));
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);
            await Install(engine);
            pub.Publish("stable", "20260102-000000", ("a.txt", "2"));
            var r = await Refresh(engine);

            // An exclusive handle stands in for the running game holding a.txt.
            using (new FileStream(Path.Combine(dir, "a.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                await Assert.ThrowsAsync<GameRunningException>(() => engine.InstallAsync(r.Plan, CancellationToken.None));
            // Neither the state nor the file changed.
            Assert.Equal("20260101-000000", engine.Installer.LoadState().Build);
            Assert.Equal("1", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public async Task ADownloadThatDoesNotMatchTheManifestIsRejected()
        {
            using var pub = new Publication();
            var build = pub.Publish("stable", "20260101-000000", ("a.txt", "good"));
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);
            var r = await Refresh(engine);
            // The file is changed after the plan, with the same 4-byte size, so only the hash
            // check catches it.
            File.WriteAllText(Path.Combine(build, "a.txt"), "evil");

            await Assert.ThrowsAsync<InvalidDataException>(() => engine.InstallAsync(r.Plan, CancellationToken.None));
            // The rejected .part file must be removed.
            Assert.False(File.Exists(Path.Combine(dir, ".dalsatra", "download", "a.txt.part")));
            Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public void ARelativeGameFolderIsRefused()
        {
            var e = Assert.Throws<ArgumentException>(() => new GameInstaller("gra"));
            Assert.Contains("pełną ścieżką", e.Message);
        }
    }
}
