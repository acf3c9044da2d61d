/*
 * Runs the published game through the launcher and checks both ways a game session can end. The
 * test copies the Game assembly into a stable build as Game.exe, installs it into a fresh folder,
 * and launches it with a server address and a nick. It then reads back the launch-args.txt that
 * the game writes in the game folder. Closing through the installer must stop the process, and a
 * game killed from outside must leave no live record or game.pid once CleanLeftoversIsLive runs.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Dalsatra.Launcher.Tests
{
    public class PlayTests
    {
        [Fact]
        public async Task TheGameStartsWithServerAndNickAndIsClosedOrForgotten()
        {
            using var pub = new Publication();
            // No files are passed, so the build folder stays empty until the next line copies the
            // game into it.
            var build = pub.Publish("stable", "20260101-000000");
            File.Copy(typeof(Game.Program).Assembly.Location, Path.Combine(build, "Game.exe"));
            var dir = Temp.Dir();
            using var engine = pub.Engine(dir);
            var r = await engine.RefreshAsync(false, CancellationToken.None);
            await engine.InstallAsync(r.Plan, CancellationToken.None);
            var installer = engine.Installer;

            using (var game = installer.Launch("localhost:7777", "Ala Nowak"))
            {
                var args = Path.Combine(dir, "launch-args.txt");
                // Polls for up to 30 seconds until the file exists and already holds the nick, so
                // the reads below see the full argument text.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(args) && File.ReadAllText(args).Contains("Nowak"), 30000));
                Assert.Contains("localhost:7777", File.ReadAllText(args));
                // A nick containing a space must reach the game as one quoted argument.
                Assert.Contains("\"Ala Nowak\"", File.ReadAllText(args));
                Assert.True(installer.CleanLeftoversIsLive());
                // The one running game is listed with its process id in parentheses.
                Assert.Contains($"({game.Id})", Assert.Single(installer.GameProcessNames()));

                installer.CloseGame();
                Assert.True(game.HasExited);
                Assert.False(installer.CleanLeftoversIsLive());
            }

            // A game that ended without the launcher leaves a stale game.pid.
            using (var game = installer.Launch("localhost:7777", "Ala"))
            {
                game.Kill();
                game.WaitForExit();
                Assert.False(installer.CleanLeftoversIsLive());
                // This only holds if the CleanLeftoversIsLive call just before it removed the
                // stale pid file.
                Assert.False(File.Exists(Path.Combine(dir, ".dalsatra", "game.pid")));
                Assert.Empty(installer.GameProcessNames());
            }
        }
    }
}
