using System;
using System.IO;

namespace Dalsatra.Launcher.Core;

/// <summary>Skrót launchera na pulpicie (plik .url).</summary>
public static class Shortcut
{
    public static void Set(bool on, string exe)
    {
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.GetFileNameWithoutExtension(exe) + ".url");
        if (!on)
        {
            // File.Delete does not fail on a missing file, so turning the shortcut off twice is
            // harmless.
            File.Delete(link);
            return;
        }
        File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\n");
    }
}
