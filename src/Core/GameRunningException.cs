using System.IO;

namespace Dalsatra.Launcher.Core;

/// <summary>Plik gry jest zablokowany, bo gra jest uruchomiona.</summary>
public sealed class GameRunningException : IOException
{
    /// <summary>
    /// An IOException subtype, so callers catching IOException also catch it.
    /// </summary>
    public GameRunningException()
        : base("Gra jest uruchomiona. Zamknij ją albo kliknij ZAMKNIJ GRĘ, aby zaktualizować.")
    {
    }
}
