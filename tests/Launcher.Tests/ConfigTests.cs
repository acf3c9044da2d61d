using System;
using System.IO;
using Dalsatra.Launcher.Core;
using Xunit;

namespace Dalsatra.Launcher.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LauncherJsonBesideTheExeOverridesTheDefaults()
        {
            // The file sits beside the test assembly's exe. It is removed in finally so other
            // tests see the defaults.
            var local = Path.Combine(Path.GetDirectoryName(Paths.ExePath), "launcher.json");
            File.WriteAllText(local, "{\"UpdateUrl\":\"http://127.0.0.1:9/\",\"Channel\":\"beta\",\"SelfUpdate\":false}");
            try
            {
                var cfg = LauncherConfig.Load();
                Assert.Equal("http://127.0.0.1:9/", cfg.UpdateUrl);
                Assert.Equal("beta", cfg.Channel);
                Assert.False(cfg.SelfUpdate);
                // A field absent from launcher.json keeps the LauncherConfig default.
                Assert.Equal(new LauncherConfig().GameServer, cfg.GameServer);
            }
            finally { File.Delete(local); }
        }

        [Fact]
        public void SettingsSurviveSaveAndBlankFieldsComeFromTheConfig()
        {
            // LocalApplicationData follows XDG_DATA_HOME under Mono.
            var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var data = Temp.Dir();
            // Settings are redirected to a fresh folder so the user's real settings file is never
            // touched.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                var cfg = new LauncherConfig { GameServer = "gra.example:7777", Channel = "beta" };
                new Settings { Nick = "Ala", GameServer = "inny:1", GameDir = "/gry/d", Channel = "stable", DesktopShortcut = true, CloseOnPlay = true }.Save();
                var s = Settings.Load(cfg);
                Assert.Equal(("Ala", "inny:1", "/gry/d", "stable", true, true),
                    (s.Nick, s.GameServer, s.GameDir, s.Channel, s.DesktopShortcut, s.CloseOnPlay));

                // Only Nick is saved here. Blank fields must come from the config, and GameDir
                // from Paths.DefaultGameDir.
                new Settings { Nick = "Ala" }.Save();
                s = Settings.Load(cfg);
                Assert.Equal(("gra.example:7777", Paths.DefaultGameDir, "beta"), (s.GameServer, s.GameDir, s.Channel));
                // Confirms the redirect took effect, so the saves above went to the temp folder.
                Assert.StartsWith(data, Settings.FilePath);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
        }
    }
}
