using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsatra.Launcher.Core;

/// <summary>
/// Samoaktualizacja launchera: nowa wersja trafia obok jako .new, działający plik
/// zostaje przeniesiony na .old (Windows pozwala zmienić nazwę działającego EXE,
/// ale nie nadpisać go).
/// </summary>
public static class SelfUpdater
{
    /// <summary>Usuwa pliki pozostałe po poprzedniej aktualizacji; błędy są pomijane.</summary>
    public static void CleanupOldFiles(string exe)
    {
        foreach (var path in new[] { exe + ".old", exe + ".new" })
            try { File.Delete(path); } catch (Exception) { }
    }

    public static bool CanWriteNextTo(string exe)
    {
        try
        {
            var probe = Path.Combine(Path.GetDirectoryName(exe)!, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Opublikowany launcher, gdy różni się od działającego; inaczej null.</summary>
    public static async Task<LauncherInfo?> CheckAsync(UpdateClient client, string exe, CancellationToken ct)
    {
        var info = await client.GetLauncherAsync(ct).ConfigureAwait(false);
        if (info == null || GameInstaller.SameHash(info.Sha256, GameInstaller.Sha256(exe)))
            return null;
        return info;
    }

    public static async Task ApplyAsync(UpdateClient client, LauncherInfo info, string exe, Action<long> onBytes, CancellationToken ct)
    {
        var fresh = exe + ".new";
        await client.DownloadAsync(info.Url, fresh, onBytes, ct).ConfigureAwait(false);
        if (!GameInstaller.Matches(fresh, info.Size, info.Sha256))
        {
            File.Delete(fresh);
            throw new InvalidDataException("Pobrany launcher jest uszkodzony.");
        }
        File.Delete(exe + ".old");
        File.Move(exe, exe + ".old");
        File.Move(fresh, exe);
    }

    /// <summary>Uruchamia nową wersję z tymi samymi argumentami i --updated.</summary>
    public static void Restart(string exe, string[] args)
    {
        var line = string.Join(" ", args.Concat(new[] { "--updated" }).Select(a => "\"" + a + "\""));
        Process.Start(new ProcessStartInfo(exe, line) { UseShellExecute = false })?.Dispose();
    }
}
