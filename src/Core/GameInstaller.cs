using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsatra.Launcher.Core;

/// <summary>
/// Instalacja gry w jednym folderze. Stan instalacji, pobrane pliki i dziennik
/// przerwanej instalacji leżą w podfolderze .dalsatra.
/// </summary>
public sealed class GameInstaller
{
    private readonly string gameDir;

    public GameInstaller(string gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir) || !Path.IsPathRooted(gameDir))
            throw new ArgumentException("Folder gry musi być podany pełną ścieżką.");
        this.gameDir = Path.GetFullPath(gameDir);
    }

    private string MetaDir => Path.Combine(gameDir, ".dalsatra");
    private string StatePath => Path.Combine(MetaDir, "state.json");
    private string DownloadDir => Path.Combine(MetaDir, "download");
    private string JournalPath => Path.Combine(MetaDir, "apply.json");
    private string PidPath => Path.Combine(MetaDir, "game.pid");

    /// <summary>Manifest paths use '/'.</summary>
    private string Local(string path) => Path.Combine(gameDir, path.Replace('/', Path.DirectorySeparatorChar));
    private string Staged(string path) => Path.Combine(DownloadDir, path.Replace('/', Path.DirectorySeparatorChar));

    public bool IsInstalled => File.Exists(StatePath);

    public InstallState? LoadState() => Json.ReadFile<InstallState>(StatePath);

    /// <summary>
    /// Compares the folder with the manifest. On a quick check a file whose size and write time
    /// match the state cache entry for the same hash is not hashed again.
    /// </summary>
    public InstallPlan Plan(BuildManifest manifest, string channel, bool fullVerify, InstallProgress progress, CancellationToken ct)
    {
        var state = LoadState();
        var cache = (state?.Files ?? new List<CachedFile>()).ToDictionary(f => f.Path);
        var plan = new InstallPlan { Manifest = manifest, Channel = channel, FreshInstall = state == null };
        progress.Reset(fullVerify ? Phase.Verifying : Phase.Checking, 0, manifest.Files.Count);
        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            progress.CurrentFile = f.Path;
            var fi = new FileInfo(Local(f.Path));
            bool ok = fi.Exists && fi.Length == f.Size
                && (!fullVerify && cache.TryGetValue(f.Path, out var c) && c.Size == f.Size
                        && c.MTime == fi.LastWriteTimeUtc.Ticks && SameHash(c.Sha256, f.Sha256)
                    || SameHash(Sha256(fi.FullName), f.Sha256));
            if (!ok)
            {
                plan.ToDownload.Add(f);
                plan.DownloadBytes += f.Size;
            }
            progress.FileDone();
        }
        var listed = new HashSet<string>(manifest.Files.Select(f => f.Path));
        plan.ToDelete = cache.Keys.Where(p => !listed.Contains(p) && File.Exists(Local(p))).ToList();
        return plan;
    }

    /// <summary>
    /// Pobiera pliki planu do download/. Plik pobrany już w całości (np. przed anulowaniem)
    /// nie jest pobierany ponownie.
    /// </summary>
    public async Task DownloadAsync(UpdateClient client, InstallPlan plan, InstallProgress progress, CancellationToken ct)
    {
        progress.Reset(Phase.Downloading, plan.DownloadBytes, plan.ToDownload.Count);
        foreach (var f in plan.ToDownload)
        {
            ct.ThrowIfCancellationRequested();
            progress.CurrentFile = f.Path;
            var staged = Staged(f.Path);
            if (Matches(staged, f.Size, f.Sha256))
            {
                progress.AddBytes(f.Size);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                var part = staged + ".part";
                await client.DownloadAsync($"channels/{plan.Channel}/{plan.Manifest!.Build}/files/{f.Path}",
                    part, progress.AddBytes, ct).ConfigureAwait(false);
                if (!Matches(part, f.Size, f.Sha256))
                {
                    File.Delete(part);
                    throw new InvalidDataException("Plik " + f.Path + " pobrał się uszkodzony. Spróbuj ponownie.");
                }
                if (File.Exists(staged)) File.Delete(staged);
                File.Move(part, staged);
            }
            progress.FileDone();
        }
    }

    /// <summary>
    /// Przenosi pobrane pliki na miejsce, usuwa zbędne i zapisuje stan. Gdy któryś plik jest
    /// zablokowany przez grę, nic nie jest zmieniane.
    /// </summary>
    public void Apply(InstallPlan plan, InstallProgress? progress)
    {
        progress?.Reset(Phase.Applying, 0, plan.ToDownload.Count + plan.ToDelete.Count);
        var held = new List<FileStream>();
        try
        {
            foreach (var path in plan.ToDownload.Select(f => Local(f.Path)).Concat(plan.ToDelete.Select(Local)))
                if (File.Exists(path)) held.Add(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        }
        // Win32 ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33).
        catch (IOException e) when ((e.HResult & 0xFFFF) == 32 || (e.HResult & 0xFFFF) == 33)
        {
            throw new GameRunningException();
        }
        finally
        {
            foreach (var h in held) h.Dispose();
        }
        Json.WriteFileAtomic(JournalPath, plan);
        Finish(plan, progress);
    }

    /// <summary>Kończy instalację przerwaną po zapisaniu dziennika.</summary>
    public void RecoverInterruptedApply()
    {
        var plan = Json.ReadFile<InstallPlan>(JournalPath);
        if (plan != null) Finish(plan, null);
    }

    private void Finish(InstallPlan plan, InstallProgress? progress)
    {
        foreach (var f in plan.ToDownload)
        {
            var staged = Staged(f.Path);
            // A file already moved by an interrupted run is no longer staged.
            if (File.Exists(staged))
            {
                var dest = Local(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(staged, dest);
            }
            progress?.FileDone();
        }
        foreach (var path in plan.ToDelete)
        {
            if (File.Exists(Local(path))) File.Delete(Local(path));
            progress?.FileDone();
        }
        var m = plan.Manifest!;
        Json.WriteFileAtomic(StatePath, new InstallState
        {
            Build = m.Build,
            Channel = plan.Channel,
            Exe = m.Exe,
            Date = m.Date,
            Files = m.Files.Select(f => new CachedFile
            {
                Path = f.Path,
                Size = f.Size,
                MTime = File.GetLastWriteTimeUtc(Local(f.Path)).Ticks,
                Sha256 = f.Sha256,
            }).ToList(),
        });
        if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true);
        File.Delete(JournalPath);
    }

    /// <summary>Uruchamia grę i zapisuje jej proces w game.pid.</summary>
    public Process Launch(string server, string nick)
    {
        var state = LoadState() ?? throw new InvalidOperationException("Gra nie jest zainstalowana.");
        // The nick was checked for quotes and control characters, so it can be quoted as is.
        var p = Process.Start(new ProcessStartInfo(Local(state.Exe), $"--server \"{server}\" --nick \"{nick}\"")
        {
            WorkingDirectory = gameDir,
            UseShellExecute = false,
        })!;
        File.WriteAllText(PidPath, p.Id + " " + p.StartTime.ToUniversalTime().Ticks);
        return p;
    }

    /// <summary>True, gdy zapisany proces gry nadal działa; inaczej usuwa nieaktualny game.pid.</summary>
    public bool CleanLeftoversIsLive()
    {
        using var p = Recorded();
        if (p != null) return true;
        if (File.Exists(PidPath)) File.Delete(PidPath);
        return false;
    }

    public string[] GameProcessNames()
    {
        using var p = Recorded();
        return p == null ? new string[0] : new[] { $"{p.ProcessName} ({p.Id})" };
    }

    /// <summary>Prosi grę o zamknięcie, a gdy nie zamknie się w kilka sekund, kończy ją.</summary>
    public void CloseGame()
    {
        using (var p = Recorded())
        {
            if (p != null)
            {
                p.CloseMainWindow();
                if (!p.WaitForExit(5000)) p.Kill();
                p.WaitForExit();
            }
        }
        if (File.Exists(PidPath)) File.Delete(PidPath);
    }

    /// <summary>
    /// The process recorded in game.pid while it runs. The start time is compared too, because
    /// the system reuses the ids of ended processes.
    /// </summary>
    private Process? Recorded()
    {
        try
        {
            var parts = File.ReadAllText(PidPath).Split(' ');
            var p = Process.GetProcessById(int.Parse(parts[0]));
            if (!p.HasExited && p.StartTime.ToUniversalTime().Ticks == long.Parse(parts[1])) return p;
            p.Dispose();
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>Whether a file is there with the given size and SHA-256.</summary>
    internal static bool Matches(string path, long size, string sha256)
        => File.Exists(path) && new FileInfo(path).Length == size && SameHash(Sha256(path), sha256);

    internal static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>SHA-256 pliku jako małe litery szesnastkowe.</summary>
    internal static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var file = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }
}
