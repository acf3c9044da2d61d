/*
 * Appends timestamped lines to launcher.log under the data folder, with one lock so concurrent
 * writers don't interleave lines or race the rotation. Once the file passes 1 MB it becomes
 * launcher.log.old before the append. Any exception is swallowed.
 */
using System;
using System.IO;

namespace Dalsatra.Launcher.Core;

public static class Log
{
    private static readonly object gate = new();

    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogPath)!);
                var fi = new FileInfo(Paths.LogPath);
                // Jedno pokolenie rotacji: launcher.log + launcher.log.old (do 2 MB łącznie).
                if (fi.Exists && fi.Length > 1024 * 1024)
                {
                    // Overwriting replaces any earlier .old, and the append below creates a fresh
                    // launcher.log.
                    File.Copy(Paths.LogPath, Paths.LogPath + ".old", overwrite: true);
                    File.Delete(Paths.LogPath);
                }
                File.AppendAllText(Paths.LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* log nie może wywrócić launchera */ }
    }

    public static void Error(string what, Exception e) => Write($"BŁĄD {what}: {e}");
}
