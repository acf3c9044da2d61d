/*
 * Holds the install plan and a progress object shared between the update worker and the UI. The
 * numeric counters change only through Interlocked, Phase and CurrentFile are volatile, and the
 * speed samples sit behind a lock. Reset starts a phase by zeroing counters and setting totals,
 * AddBytes and FileDone advance it, and the UI reads Fraction and SampleSpeed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

namespace Dalsatra.Launcher.Core;

public enum Phase { Idle, Checking, Verifying, Downloading, Applying, Done }

public sealed class InstallPlan
{
    public BuildManifest? Manifest;
    public string Channel = null!;
    /// <summary>
    /// True only when there is nothing to download and nothing to delete.
    /// </summary>
    public bool UpToDate => ToDownload.Count == 0 && ToDelete.Count == 0;
    public long DownloadBytes;
    public bool FreshInstall;
    public List<ManifestFile> ToDownload = new();
    public List<string> ToDelete = new();
}

/// <summary>
/// Stan postępu aktualizacji widoczny dla UI.
/// </summary>
public sealed class InstallProgress
{
    private readonly Stopwatch clock = Stopwatch.StartNew();

    private readonly object gate = new();
    private readonly Queue<(double t, long bytes)> samples = new();

    public volatile string? CurrentFile;

    public volatile Phase Phase;

    public long BytesDone;
    public long BytesTotal;
    public int FilesDone;
    public int FilesTotal;

    public void Reset(Phase phase, long bytesTotal, int filesTotal)
    {
        lock (gate) samples.Clear();
        Interlocked.Exchange(ref BytesDone, 0);
        Interlocked.Exchange(ref BytesTotal, bytesTotal);
        Interlocked.Exchange(ref FilesDone, 0);
        Interlocked.Exchange(ref FilesTotal, filesTotal);
        Phase = phase;
    }

    public void AddBytes(long n) => Interlocked.Add(ref BytesDone, n);
    public void FileDone() => Interlocked.Increment(ref FilesDone);

    /// <summary>
    /// Uses bytes when a byte total is known and caps the result at 1, otherwise falls back to
    /// files: BytesTotal 0 with 3 of 4 files gives 0.75, and 0 of 0 gives 0.
    /// </summary>
    public double Fraction
    {
        get
        {
            long total = Interlocked.Read(ref BytesTotal);
            return total > 0 ? Math.Min(1.0, (double)Interlocked.Read(ref BytesDone) / total)
                 : FilesTotal > 0 ? (double)FilesDone / FilesTotal : 0;
        }
    }
   
    /// <summary>
    /// Prędkość pobierania (bajty/s) liczona z próbek z ostatnich 3 sekund.
    /// </summary>
    public double SampleSpeed()
    {
        // Each call adds a sample, so speed is measured at the rate the caller polls. Samples
        // older than 3 s are dropped while more than two remain. Oldest sample at t=1.0 with 0
        // bytes and now t=3.0 with 4,000,000 bytes gives 2,000,000 B/s; spans under 0.2 s return
        // 0.
        lock (gate)
        {
            double now = clock.Elapsed.TotalSeconds;
            long bytes = Interlocked.Read(ref BytesDone);
            samples.Enqueue((now, bytes));
            while (samples.Count > 2 && now - samples.Peek().t > 3) samples.Dequeue();
            (double t, long b) first = samples.Peek();
            double dt = now - first.t;
            return dt < 0.2 ? 0 : (bytes - first.b) / dt;
        }
    }
}
