using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Dalsatra.Launcher.Core;

/// <summary>
/// Konfiguracja launchera. Dwa źródła: wbudowany config oraz plik
/// launcher.json obok EXE, który nadpisuje wbudowany.
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>Adres publikacji z manifestem.</summary>
    public string UpdateUrl { get; set; } = "http://localhost:7780/";

    /// <summary>Adres serwera gry (host[:port]).</summary>
    public string GameServer { get; set; } = "localhost:7777";

    /// <summary>Kanał aktualizacji: domyślnie "stable".</summary>
    public string Channel { get; set; } = "stable";

    /// <summary>Czy launcher pozwala się samoczynnie aktualizować</summary>
    public bool SelfUpdate { get; set; } = true;

    /// <summary>
    /// The embedded config is applied first, then launcher.json next to the EXE. If an exception
    /// occurs, the values merged up to that point are kept.
    /// </summary>
    public static LauncherConfig Load()
    {
        var cfg = new LauncherConfig();
        try
        {
            // 1) wbudowany w EXE
            using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.json");
            if (res != null) Merge(cfg, new StreamReader(res, System.Text.Encoding.UTF8).ReadToEnd());
            // 2) obok EXE (nadpisuje wbudowany)
            var local = Path.Combine(Path.GetDirectoryName(Paths.ExePath) ?? ".", "launcher.json");
            if (File.Exists(local)) Merge(cfg, File.ReadAllText(local, System.Text.Encoding.UTF8));
        }
        catch (Exception) { /* domyślne pozostają */ }
        return cfg;
    }

    /// <summary>Tylko pola wypełnione nadpisują – braki nie kasują wartości domyślnych.</summary>
    private static void Merge(LauncherConfig cfg, string json)
    {
        // A null parse result leaves cfg unchanged.
        var o = Json.Parse<LauncherConfig>(json);
        if (o == null) return;
        if (!string.IsNullOrWhiteSpace(o.UpdateUrl)) cfg.UpdateUrl = o.UpdateUrl;
        if (!string.IsNullOrWhiteSpace(o.GameServer)) cfg.GameServer = o.GameServer;
        if (!string.IsNullOrWhiteSpace(o.Channel)) cfg.Channel = o.Channel;
        // A bool left out parses as the default, so it is taken only when the file names it.
        if (Json.Parse<Dictionary<string, object>>(json).Keys.Any(k => k.Equals(nameof(SelfUpdate), StringComparison.OrdinalIgnoreCase)))
            cfg.SelfUpdate = o.SelfUpdate;
    }
}

/// <summary>Zapisywane ustawienia użytkownika (nick, folder gry, serwer).</summary>
public sealed class Settings
{
    public string? Nick { get; set; }
    public string? GameServer { get; set; }
    public string? GameDir { get; set; }
    public string? Channel { get; set; }
    public bool DesktopShortcut { get; set; }
    public bool CloseOnPlay { get; set; }

    public static string FilePath => Path.Combine(Paths.DataRoot, "launcher", "settings.json");

    /// <summary>
    /// Blank fields are filled in individually: server and channel come from the config, the folder
    /// from the default. The nick gets a random suffix from 1000 to 9998, because the upper bound
    /// of Next is exclusive.
    /// </summary>
    public static Settings Load(LauncherConfig cfg)
    {
        var s = Json.ReadFile<Settings>(FilePath) ?? new Settings();
        // Domyślne wartości, także gdy plik zepsuty/nieczytelny.
        if (string.IsNullOrWhiteSpace(s.Nick)) s.Nick = "Gracz" + new Random().Next(1000, 9999);
        if (string.IsNullOrWhiteSpace(s.GameServer)) s.GameServer = cfg.GameServer;
        if (string.IsNullOrWhiteSpace(s.GameDir)) s.GameDir = Paths.DefaultGameDir;
        if (string.IsNullOrWhiteSpace(s.Channel)) s.Channel = cfg.Channel;
        return s;
    }

    /// <summary>
    /// Written via WriteFileAtomic to the fixed path under DataRoot.
    /// </summary>
    public void Save() => Json.WriteFileAtomic(FilePath, this);
}

/// <summary>Struktura folderów launchera.</summary>
public static class Paths
{
    /// <summary>Folder stanu (gra + logi + ustawienia)</summary>
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALSATRA");

    /// <summary>Domyślny folder z grą</summary>
    public static string DefaultGameDir => Path.Combine(DataRoot, "game");

    /// <summary>
    /// The location of the executing assembly. The config loader looks for launcher.json next to
    /// it.
    /// </summary>
    public static string ExePath => Assembly.GetExecutingAssembly().Location;

    public static string LogPath => Path.Combine(DataRoot, "launcher", "launcher.log");
}
