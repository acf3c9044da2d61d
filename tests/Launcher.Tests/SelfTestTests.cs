/*
 * Checks the command-line self-test and the desktop shortcut, two features the launcher can use
 * without its window. SelfTest.Run returns an exit code: 0 after it installs the selftest channel,
 * and 1 when the server cannot be reached.
 */
using System;
using System.IO;
using Dalsatra.Launcher.Core;
using Xunit;

namespace Dalsatra.Launcher.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestInstallsTheSelftestChannelAndFailsWithoutAServer()
        {
            using var pub = new Publication();
            pub.Publish("selftest", "20260101-000000", ("Game.exe", "exe"), ("data/a.txt", "a"));
            var dir = Temp.Dir();

            // Success must also leave the installed files in the folder given by --game-dir.
            Assert.Equal(0, SelfTest.Run(new[] { "--selftest", "--url", pub.Url, "--game-dir", dir }));
            Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "data", "a.txt")));
            // The same arguments with an unreachable URL must return the failure code.
            Assert.Equal(1, SelfTest.Run(new[] { "--selftest", "--url", $"http://127.0.0.1:{Temp.FreePort()}/", "--game-dir", Temp.Dir() }));
        }

        [Fact]
        public void TheDesktopShortcutPointsAtTheExeUntilTurnedOff()
        {
            // The desktop follows XDG_DESKTOP_DIR under Mono.
            var old = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
            var desktop = Temp.Dir();
            // The desktop points at a temporary folder so the shortcut is not written to the real
            // desktop.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            try
            {
                var exe = Path.Combine(Temp.Dir(), "Launcher.exe");
                var link = Path.Combine(desktop, "Launcher.url");
                Shortcut.Set(true, exe);
                // The shortcut is a Launcher.url file whose URL line holds the exe path as a file
                // URI.
                Assert.Contains("URL=" + new Uri(exe).AbsoluteUri, File.ReadAllText(link));
                Shortcut.Set(false, exe);
                Assert.False(File.Exists(link));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", old); }
        }
    }
}
