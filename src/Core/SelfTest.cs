using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsatra.Launcher.Core;

/// <summary>
/// Launcher.exe --selftest [--url U] [--channel K] [--game-dir D]: sprawdzenie,
/// instalacja i pełna weryfikacja bez okna. Kod wyjścia 0, gdy gra jest gotowa.
/// </summary>
public static class SelfTest
{
    public static int Run(string[] args)
    {
        // --url overrides the configured server. The channel defaults to "selftest", not to the
        // configured one.
        var config = LauncherConfig.Load();
        config.UpdateUrl = Arg(args, "--url") ?? config.UpdateUrl;
        var settings = new Settings
        {
            Channel = Arg(args, "--channel") ?? "selftest",
            GameDir = Path.GetFullPath(Arg(args, "--game-dir")
                ?? Path.Combine(Path.GetTempPath(), "dalsatra-selftest-" + Guid.NewGuid().ToString("N"))),
        };
        try
        {
            // Run off the caller's thread: App calls this on the UI thread.
            return Task.Run(async () =>
            {
                using var engine = new LauncherEngine(config, settings);
                Console.WriteLine($"serwer {config.UpdateUrl}, kanał {settings.Channel}, folder {settings.GameDir}");
                var r = await engine.RefreshAsync(false, CancellationToken.None);
                Console.WriteLine($"sprawdzenie: {r.Status} {r.Error}");
                if (r.Plan != null && !r.Plan.UpToDate)
                {
                    await engine.InstallAsync(r.Plan, CancellationToken.None);
                    Console.WriteLine($"instalacja: {r.Plan.ToDownload.Count} plików, {r.Plan.DownloadBytes} B");
                }
                // The second refresh does a full verify and hashes every file. Exit code 0
                // therefore means the files on disk match the manifest.
                r = await engine.RefreshAsync(true, CancellationToken.None);
                Console.WriteLine($"weryfikacja: {r.Status} {r.Error}");
                return r.Status == EngineStatus.Ready ? 0 : 1;
            }).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Console.WriteLine("błąd: " + LauncherEngine.Describe(e));
            return 1;
        }
    }

    private static string? Arg(string[] args, string name)
    {
        var i = Array.IndexOf(args, name);
        // A flag given as the last argument, with no value after it, counts as absent.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
