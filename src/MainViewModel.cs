/*
 * Drives the launcher window: it holds every text, brush and button state the view binds to, and
 * turns results from the launcher engine into those values. StartAsync builds the engine, tries a
 * self-update of the launcher and then runs a first refresh. After that, a 45-second timer polls
 * the server and triggers a full refresh when the server returns or a new build appears. The
 * single main button dispatches through Action, which each outcome sets through SetButton, so one
 * button plays, installs, cancels, retries or closes the running game. The busy
 * CancellationTokenSource both marks a running refresh or install and cancels it; refresh,
 * install, repair and polling each check it first, and a 200 ms timer copies engine progress into
 * the bar meanwhile. Settings edits stay in separate Edit fields until SaveSettingsAsync validates
 * and stores them, and demo mode fills the same properties from made-up data without an engine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Dalsatra.Launcher.Core;

namespace Dalsatra.Launcher
{
    /// <summary>
    /// Each value is what the main button does when clicked, as dispatched by MainAsync: None
    /// leaves the button disabled, Cancel stops the running install, Retry restarts or refreshes,
    /// and CloseGame shuts the running game before installing again.
    /// </summary>
    public enum MainAction { None, Play, Install, Cancel, Retry, CloseGame }

    /// <summary>
    /// Stan widoku. Warstwa prezentacji, bez własnej logiki: widok bierze wszystko
    /// stąd, a silnik robi swoje i oddaje dane.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bound properties below; the properties write them through Set so
        /// the view is notified.
        /// </summary>
        private string statusText = "";
        private string detailText = "";
        private string percentText = "";
        private string buildText = "";
        private double progress;
        /// <summary>
        /// The button starts as an ellipsis and stays disabled until the first refresh decides what
        /// it offers.
        /// </summary>
        private string buttonText = "…";
        private string buttonKind = "play";
        private bool buttonEnabled;
        private bool showPlayIcon;
        private string serverText = "…";
        private string pingText = "";
        private string playersText = "—";
        private string channelText = "";
        private bool hasLatest;
        private string latestTitle = "";
        private string latestDate = "";
        private string latestNotes = "";
        private bool canRepair;
        /// <summary>
        /// The static brushes further down are initialized before any instance exists, so these
        /// instance initializers can use them.
        /// </summary>
        private Brush statusBrush = TextBrush;
        private Brush serverBrush = MutedBrush;
        /// <summary>
        /// ToString(3) keeps three version components (major.minor.build); the null-forgiving
        /// operator assumes the assembly carries a version.
        /// </summary>
        private string versionText = "v" + typeof(MainViewModel).Assembly.GetName().Version!.ToString(3);
        private string gameText = "—";
        private Brush gameBrush = MutedBrush;

        /// <summary>
        /// These collections have no setters and are cleared and refilled in place, so the same
        /// instances stay bound to the view.
        /// </summary>
        public ObservableCollection<FeedItem> News { get; } = new();
        public ObservableCollection<FeedItem> Changelog { get; } = new();
        public ObservableCollection<ChannelChoice> Channels { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Stores the value and raises PropertyChanged with the caller's property name only when it
        /// differs; reassigning one of the shared static brushes therefore raises nothing.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string VersionText { get => versionText; set => Set(ref versionText, value); }
        public string StatusText { get => statusText; set => Set(ref statusText, value); }
        public Brush StatusBrush { get => statusBrush; set => Set(ref statusBrush, value); }
        public string DetailText { get => detailText; set => Set(ref detailText, value); }
        public string PercentText { get => percentText; set => Set(ref percentText, value); }
        public string BuildText { get => buildText; set => Set(ref buildText, value); }
        public double Progress { get => progress; set => Set(ref progress, value); }
        public string ButtonText { get => buttonText; set => Set(ref buttonText, value); }
        public string ButtonKind { get => buttonKind; set => Set(ref buttonKind, value); }
        public bool ButtonEnabled { get => buttonEnabled; set => Set(ref buttonEnabled, value); }
        public bool ShowPlayIcon { get => showPlayIcon; set => Set(ref showPlayIcon, value); }

        public string ServerText { get => serverText; set => Set(ref serverText, value); }
        public Brush ServerBrush { get => serverBrush; set => Set(ref serverBrush, value); }
        public string PingText { get => pingText; set => Set(ref pingText, value); }
        public string PlayersText { get => playersText; set => Set(ref playersText, value); }
        public string GameText { get => gameText; set => Set(ref gameText, value); }
        public Brush GameBrush { get => gameBrush; set => Set(ref gameBrush, value); }

        /// <summary>
        /// Maps a three-state flag: true gives ONLINE in green, false gives OFFLINE in red, and
        /// null gives a dash in the muted colour.
        /// </summary>
        private void ShowGame(bool? online)
        {
            GameText = online == true ? "ONLINE" : online == false ? "OFFLINE" : "—";
            GameBrush = online == true ? OkBrush : online == false ? BadBrush : MutedBrush;
        }
        public string ChannelText { get => channelText; set => Set(ref channelText, value); }
        public bool HasLatest { get => hasLatest; set => Set(ref hasLatest, value); }
        public string LatestTitle { get => latestTitle; set => Set(ref latestTitle, value); }
        public string LatestDate { get => latestDate; set => Set(ref latestDate, value); }
        public string LatestNotes { get => latestNotes; set => Set(ref latestNotes, value); }
        public bool CanRepair { get => canRepair; set => Set(ref canRepair, value); }

        /// <summary>
        /// What the main button will do. RefreshAsync resets it to None when a refresh starts;
        /// otherwise only SetButton changes it.
        /// </summary>
        public MainAction Action { get; private set; }
        /// <summary>
        /// Derived from busy and raises no change notification, so a binding to it does not update
        /// by itself.
        /// </summary>
        public bool IsBusy => busy != null;

        /// <summary>Podaje widokowi nowy stan paska do animacji.</summary>
        public event Action<double>? ProgressAnimated;
        /// <summary>Przełącza pasek na tryb nieokreślony.</summary>
        public event Action<bool>? IndeterminateChanged;
        /// <summary>
        /// Play raises one of these after a successful launch, choosing between them by the
        /// CloseOnPlay setting.
        /// </summary>
        public event Action? RequestMinimize;
        public event Action? RequestClose;

        // ===== ustawienia =====
        private string settingsMessage = "";
        /// <summary>
        /// Feedback for the settings panel: validation errors, folder notes or save failures;
        /// LoadEditFields clears it.
        /// </summary>
        public string SettingsMessage { get => settingsMessage; set => Set(ref settingsMessage, value); }

        /// <summary>
        /// Edit copies of the settings, filled by LoadEditFields and written back only by
        /// SaveSettingsAsync, so the panel can be abandoned without touching stored settings.
        /// </summary>
        private string editNick = "";
        private string editGameServer = "";
        private string editGameDir = "";
        private bool editShortcut;
        private bool editCloseOnPlay;

        public string EditNick { get => editNick; set => Set(ref editNick, value); }
        public string EditGameServer { get => editGameServer; set => Set(ref editGameServer, value); }
        public string EditGameDir { get => editGameDir; set => Set(ref editGameDir, value); }
        public bool EditShortcut { get => editShortcut; set => Set(ref editShortcut, value); }
        public bool EditCloseOnPlay { get => editCloseOnPlay; set => Set(ref editCloseOnPlay, value); }

        /// <summary>
        /// config is loaded once and can be overridden by --url; settings is the instance passed to
        /// the engine's constructor.
        /// </summary>
        private readonly LauncherConfig config;
        private readonly Settings settings;
        private readonly string[] args;
        private LauncherEngine? engine;

        /// <summary>
        /// Result of the most recent successful refresh; InstallAsync installs its Plan, and
        /// PollAsync compares builds against it.
        /// </summary>
        private RefreshResult? last;
        /// <summary>
        /// Non-null exactly while a refresh or install runs, so it serves both as the busy flag and
        /// as the way to cancel. RefreshAsync and InstallAsync create it and dispose and clear it
        /// in their finally blocks.
        /// </summary>
        private CancellationTokenSource? busy;
        private readonly DispatcherTimer tick;   // odświeżanie paska postępu
        private readonly DispatcherTimer poll;   // status serwera co jakiś czas

        /// <summary>
        /// Loads config and settings, applies command-line overrides and prepares both timers
        /// without starting them; the engine is created later, in StartAsync. In demo mode the
        /// settings are fixed values rather than read from disk.
        /// </summary>
        public MainViewModel(string[] args, bool demo)
        {
            this.args = args;
            config = LauncherConfig.Load();
            settings = demo ? new Settings { Nick = "Gracz", GameServer = config.GameServer, GameDir = Paths.DefaultGameDir, Channel = "stable" }
                            : Settings.Load(config);

            // Argumenty wiersza poleceń mają pierwszeństwo przed zapisanymi
            // ustawieniami.
            static string? Arg(string[] a, string name)
            {
                // Returns the item after the flag, or null when the flag is missing or is the last
                // argument; for example, --channel beta yields beta.
                var i = Array.IndexOf(a, name);
                return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
            }
            var cli = Arg(args, "--url"); if (cli != null) config.UpdateUrl = cli;
            // The folder is resolved against the current working directory into an absolute path.
            cli = Arg(args, "--game-dir"); if (cli != null) settings.GameDir = Path.GetFullPath(cli);
            cli = Arg(args, "--channel"); if (cli != null) settings.Channel = cli;
            // Shows the chosen channel before any server answer arrives.
            ChannelText = settings.Channel;

            // Ticks every 200 ms and copies engine progress into the bar; it is started and
            // stopped around each refresh and install.
            tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
            tick.Tick += (_, _) => UpdateProgress();
            // Polls the server every 45 s; StartAsync starts it only after the first refresh.
            // PollAsync catches failures from its own network calls.
            poll = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(45) };
            poll.Tick += async (_, _) => await PollAsync();

            // Channels is still empty here, so only the text fields and checkboxes are filled;
            // SyncChannels later marks the current channel as selected when it builds the list.
            LoadEditFields();
        }

        /// <summary>
        /// Runs after the window appears, and again through Retry or a settings save while no
        /// engine exists. The engine comes first because self-update and refresh both use its
        /// client. Self-update runs before the first refresh because a successful one shuts the
        /// application down.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                // Engine creation can fail, for example on a bad game folder. Then only Retry is
                // offered, and it runs this start again.
                engine = new LauncherEngine(config, settings);
            }
            catch (Exception ex)
            {
                Log.Error("start", ex);
                ShowError(ex.Message, MainAction.Retry, "PONÓW");
                return;
            }
            Log.Write("start launchera " + typeof(MainViewModel).Assembly.GetName().Version + ", folder gry " + settings.GameDir + ", serwer " + config.UpdateUrl);
            // Sprzątanie plików pozostałych po poprzedniej aktualizacji launchera.
            SelfUpdater.CleanupOldFiles(Paths.ExePath);

            // Czy jest nowszy launcher? Pobieramy go przed pokazaniem
            // czegokolwiek. Gdy serwera nie ma, po kilku sekundach uruchamiamy to,
            // co jest.
            if (await TrySelfUpdateAsync())
            {
                // zamykamy się, uruchomi się nowa wersja
                return;
            }

            // The first refresh is a quick check, not full verification, and polling only begins
            // after it.
            await RefreshAsync(fullVerify: false);
            poll.Start();
        }

        /// <summary>
        /// Sprawdza, pobiera i uruchamia nowszą wersję launchera. True, kiedy
        /// właśnie się restartujemy. Pomijane przy uruchomieniu z folderu .build
        /// albo gdy obok pliku launchera nie da się pisać.
        /// </summary>
        private async Task<bool> TrySelfUpdateAsync()
        {
            if (!config.SelfUpdate) return false;
            // Either of these flags turns the check off.
            if (args.Contains("--updated") || args.Contains("--no-self-update")) return false;
            var exe = Paths.ExePath;
            // Case-insensitive match on a backslash-delimited .build folder anywhere in the
            // executable path.
            if (exe.IndexOf("\\.build\\", StringComparison.OrdinalIgnoreCase) >= 0 || !SelfUpdater.CanWriteNextTo(exe))
                return false;

            try
            {
                LauncherInfo? info;
                try
                {
                    // Krótki termin: bez niego zawieszony serwer blokowałby
                    // uruchomienie gry.
                    SetBusyUi("Sprawdzanie wersji launchera…", true);
                    // Eight seconds cover the whole check; if the cancellation surfaces as an
                    // exception, the catch below treats it like any network failure.
                    using (var check = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                        info = await SelfUpdater.CheckAsync(engine!.Client, exe, check.Token);
                    // A null answer means there is nothing newer, so startup continues; the
                    // finally still clears the indeterminate bar.
                    if (info == null) return false;

                    StatusText = "Aktualizacja launchera" + (string.IsNullOrEmpty(info.Version) ? "" : " do wersji " + info.Version) + "…";
                    // Pięć minut na pobranie nowej wersji.
                    // The byte counts are not shown; the bar stays indeterminate during the download.
                    using (var apply = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                        await SelfUpdater.ApplyAsync(engine!.Client, info, exe, _ => { }, apply.Token);
                    StatusText = "Uruchamianie nowej wersji launchera…";
                    // Restart is given the executable and the same arguments; the process then
                    // shuts down, and true tells StartAsync not to refresh.
                    SelfUpdater.Restart(exe, args);
                    Application.Current.Shutdown(0);
                    return true;
                }
                catch (Exception)
                {
                    // Brak sieci to nie powód, żeby nie pozwolić zagrać.
                    return false;
                }
            }
            finally
            {
                // Runs on every way out of the method, including the early returns, so the bar
                // leaves indeterminate mode however the check ended.
                IndeterminateChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Has the engine compare the installed files with the server and shows the outcome,
        /// returning at once if another operation holds busy. A quick check starts with an
        /// indeterminate bar, which UpdateProgress switches to determinate once a file total is
        /// known. Full verification asks for a determinate bar from the start.
        /// </summary>
        public async Task RefreshAsync(bool fullVerify)
        {
            if (busy != null) return;
            busy = new CancellationTokenSource();
            // Clearing Action keeps a click during the refresh from acting on the previous state.
            Action = MainAction.None;
            ButtonEnabled = false;
            SetBusyUi(fullVerify ? "Weryfikacja plików gry…" : "Sprawdzanie aktualizacji…", indeterminate: !fullVerify);
            tick.Start();
            try
            {
                // last is replaced only on success; after a failure it keeps the earlier result,
                // whose plan InstallAsync can still use.
                last = await engine!.RefreshAsync(fullVerify, busy.Token);
                ApplyResult(last, fullVerify);
            }
            catch (Exception ex)
            {
                // Describe turns the exception into a message; ShowError may then replace Retry
                // with Play when a game is installed.
                ShowError(LauncherEngine.Describe(ex), MainAction.Retry, "PONÓW");
            }
            finally
            {
                tick.Stop();
                // busy must be cleared here because InstallAsync and RepairAsync chain refreshes
                // and installs, and a non-null busy makes those calls return without doing
                // anything.
                busy.Dispose(); busy = null;
                IndeterminateChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Maps a refresh result to texts, bar and button. afterRepair is true after a full
        /// verification and changes the wording: Ready reads as all files correct, and
        /// UpdateAvailable reads as damaged or missing files, with a NAPRAW button.
        /// </summary>
        private void ApplyResult(RefreshResult r, bool afterRepair)
        {
            ShowServer(r);
            ShowFeeds(r);

            // Every case starts from an empty bar; only Ready fills it.
            Progress = 0; ProgressAnimated?.Invoke(0); PercentText = ""; StatusBrush = TextBrush;
            BuildText = r.Installed != null ? "zainstalowany build " + r.Installed.Build : "";
            // Repair is offered only when the result carries channel info.
            CanRepair = r.Channel != null;

            switch (r.Status)
            {
                case EngineStatus.Ready:
                    StatusText = afterRepair ? "Wszystkie pliki gry są poprawne." : "Gra jest aktualna. Gotowe do gry.";
                    DetailText = r.Installed != null
                        ? $"Build {r.Installed.Build} · {r.Plan!.Manifest.Files.Count} plików · {Size(r.Plan!.Manifest.Files.Sum(f => f.Size))}"
                        : "";
                    Progress = 1; ProgressAnimated?.Invoke(1);
                    SetButton(MainAction.Play, "GRAJ");
                    break;
                case EngineStatus.NotInstalled:
                case EngineStatus.UpdateAvailable:
                    // Both cases install the plan. fresh picks the wording and the label, and a
                    // fresh install takes precedence over the repair wording.
                    bool fresh = r.Status == EngineStatus.NotInstalled;
                    StatusText = fresh ? "Gra nie jest jeszcze zainstalowana."
                        : afterRepair ? "Znaleziono uszkodzone lub brakujące pliki."
                        : "Dostępna aktualizacja: build " + r.Channel!.Build + ".";
                    // Example: a plan of 12 files totalling 5,000,000 bytes with 2 deletions shows
                    // 4.8 MB (12 files) followed by 2 to delete.
                    DetailText = $"Do pobrania: {Size(r.Plan!.DownloadBytes)} ({r.Plan!.ToDownload.Count} plików)"
                               + (r.Plan!.ToDelete.Count > 0 ? $" · do usunięcia: {r.Plan!.ToDelete.Count}" : "");
                    SetButton(MainAction.Install, fresh ? "INSTALUJ" : afterRepair ? "NAPRAW" : "AKTUALIZUJ");
                    break;
                // The update server is unreachable but a game is on disk: play is still offered,
                // and the accent colour marks a warning.
                case EngineStatus.Offline:
                    StatusText = "Serwer aktualizacji jest niedostępny.";
                    StatusBrush = AccentBrush;
                    DetailText = "Możesz grać w zainstalowaną wersję. " + r.Error;
                    SetButton(MainAction.Play, "GRAJ");
                    break;
                // With nothing installed and no server, only Retry is offered.
                case EngineStatus.OfflineNotInstalled:
                    StatusText = "Brak połączenia z serwerem aktualizacji.";
                    StatusBrush = BadBrush;
                    DetailText = "Włącz Tailscale i sprawdź, czy jesteś w sieci autora gry. " + r.Error;
                    SetButton(MainAction.Retry, "PONÓW");
                    break;
                // The channel exists but has no build yet: play if an older install is on disk,
                // otherwise Retry.
                case EngineStatus.NoChannel:
                    StatusText = "Na kanale „" + settings.Channel + "” nie ma jeszcze żadnej wersji gry.";
                    StatusBrush = AccentBrush;
                    DetailText = r.Installed != null
                        ? "Możesz grać w zainstalowaną wersję."
                        : "Wybierz inny kanał w ustawieniach albo spróbuj później.";
                    if (r.Installed != null) SetButton(MainAction.Play, "GRAJ");
                    else SetButton(MainAction.Retry, "PONÓW");
                    break;
            }
        }

        /// <summary>
        /// Fills the status strip from the server part of the result; a null Server is shown as
        /// OFFLINE with only the current channel listed.
        /// </summary>
        private void ShowServer(RefreshResult r)
        {
            if (r.Server != null)
            {
                ServerText = "ONLINE";
                ServerBrush = OkBrush;
                PingText = r.Server.PingMs + " ms";
                PlayersText = r.Server.Players?.ToString(CultureInfo.InvariantCulture) ?? "—";
                ShowGame(r.Server.GameServerOnline);
                var channels = (r.Server.Channels ?? Array.Empty<string>()).ToList();
                // The current channel is always kept in the list, even when the server does not
                // name it, so the selector can still show it.
                if (!channels.Contains(settings.Channel)) channels.Add(settings.Channel);
                SyncChannels(channels);
            }
            else
            {
                ServerText = "OFFLINE";
                ServerBrush = BadBrush;
                PingText = "";
                PlayersText = "—";
                ShowGame(null);
                SyncChannels(new[] { settings.Channel });
            }
            ChannelText = settings.Channel;
        }

        /// <summary>
        /// Kanały bez self-testów (poza bieżącym), "stable" na początku.
        /// Zaznaczenie zostaje, jeśli kanał ciągle istnieje.
        /// </summary>
        private void SyncChannels(IEnumerable<string> names)
        {
            // Self-test channels are hidden unless one is the current channel; duplicates are
            // dropped, and stable sorts first through an empty sort key. Example: beta, stable and
            // selftest-a with current channel beta become stable, beta.
            var wanted = names.Where(n => !n.StartsWith("selftest", StringComparison.OrdinalIgnoreCase) || n == settings.Channel)
                              .Distinct()
                              .OrderBy(n => n == "stable" ? "" : n)
                              .ToList();
            // A selection made in the settings panel survives the rebuild; with none, the current
            // channel is selected. If the kept name is no longer listed, nothing ends up selected.
            var keep = Channels.FirstOrDefault(c => c.Selected)?.Name ?? settings.Channel;
            Channels.Clear();
            foreach (var n in wanted)
                Channels.Add(new ChannelChoice { Name = n, Selected = n == keep });
        }

        /// <summary>
        /// Rebuilds the news and changelog lists from the result; the news list gets a welcome
        /// placeholder when the server sent none.
        /// </summary>
        private void ShowFeeds(RefreshResult r)
        {
            News.Clear();
            foreach (var n in r.News ?? Array.Empty<NewsItem>())
                News.Add(new FeedItem
                {
                    Title = n.Title,
                    Text = n.Text,
                    DateText = DateText(n.Date),
                    Tag = n.Tag?.ToUpperInvariant(),
                    TagBrush = AccentBrush,
                    Bar = LineBrush,
                });
            // The placeholder appears only when the result had no news at all.
            if (News.Count == 0)
                News.Add(new FeedItem
                {
                    Title = "Witaj w DALSATRA",
                    Text = "Launcher sam pobiera nowe wersje gry. Po każdej aktualizacji wystarczy kliknąć AKTUALIZUJ, a potem GRAJ.",
                    DateText = "",
                    Tag = "INFO",
                    TagBrush = AccentBrush,
                    Bar = LineBrush,
                });

            Changelog.Clear();
            var ch = r.Channel;
            if (ch != null)
            {
                bool first = true;
                // The first entry is tagged as new with an accent bar, and a later entry matching
                // the installed build is tagged as installed. If the first entry is also the
                // installed build, the new tag wins.
                foreach (var entry in ch.Changelog ?? new List<ChangelogEntry>())
                {
                    Changelog.Add(new FeedItem
                    {
                        Title = "Build " + entry.Build,
                        Text = string.IsNullOrWhiteSpace(entry.Notes) ? "Bez opisu zmian." : entry.Notes,
                        DateText = DateText(entry.Date),
                        Tag = first ? "NOWE" : entry.Build == r.Installed?.Build ? "ZAINSTALOWANY" : null,
                        TagBrush = first ? AccentBrush : OkBrush,
                        Bar = first ? AccentBrush : LineBrush,
                    });
                    first = false;
                }
                // The latest-build panel uses the channel's own build and notes, not the first
                // changelog entry; without channel info the panel is hidden.
                HasLatest = true;
                LatestTitle = "Build " + ch.Build;
                LatestDate = DateText(ch.Date);
                LatestNotes = string.IsNullOrWhiteSpace(ch.Notes) ? "Bez opisu zmian." : ch.Notes;
            }
            else HasLatest = false;
        }

        /// <summary>
        /// Formats the date from Json.Date with Polish month names; when Json.Date returns null,
        /// the result is an empty string.
        /// </summary>
        private static string DateText(string? iso)
            => Json.Date(iso)?.ToString("d MMMM yyyy, HH:mm", new CultureInfo("pl-PL")) ?? "";

        /// <summary>
        /// Binary units with invariant formatting: GB with two decimals, MB with one, KB with none.
        /// Example: 5,000 bytes is 4.88 KB and prints as 5 KB; 1,500,000 bytes prints as 1.4 MB;
        /// below 1024 the raw count is shown with B.
        /// </summary>
        public static string Size(long b)
        {
            var inv = CultureInfo.InvariantCulture;
            if (b >= 1024L * 1024 * 1024) return (b / 1073741824.0).ToString("F2", inv) + " GB";
            if (b >= 1024 * 1024) return (b / 1048576.0).ToString("F1", inv) + " MB";
            if (b >= 1024) return (b / 1024.0).ToString("F0", inv) + " KB";
            return b + " B";
        }

        /// <summary>
        /// Cancel gets the cancel style, only Play shows the play icon, and None disables the
        /// button.
        /// </summary>
        private void SetButton(MainAction action, string text)
        {
            Action = action;
            ButtonText = text;
            ButtonKind = action == MainAction.Cancel ? "cancel" : "play";
            ShowPlayIcon = action == MainAction.Play;
            ButtonEnabled = action != MainAction.None;
        }

        /// <summary>
        /// Puts the panel into a waiting state: texts are cleared, the button shows an ellipsis and
        /// is disabled, and the bar mode follows indeterminate. Action is left as it was.
        /// </summary>
        private void SetBusyUi(string text, bool indeterminate)
        {
            StatusText = text;
            StatusBrush = TextBrush;
            DetailText = "";
            PercentText = "";
            ButtonText = "…";
            ShowPlayIcon = false;
            ButtonEnabled = false;
            IndeterminateChanged?.Invoke(indeterminate);
        }

        /// <summary>
        /// Shows a failure with a fixed headline, the message as the detail line and the chosen
        /// button, and also writes the message to the log.
        /// </summary>
        private void ShowError(string message, MainAction action, string button)
        {
            Log.Write("komunikat: " + message);
            StatusText = "Coś poszło nie tak.";
            StatusBrush = BadBrush;
            DetailText = message;
            PercentText = "";
            SetButton(action, button);
            // Nawet przy błędzie oferujemy grę, jeśli coś jest zainstalowane.
            if (engine?.Installer?.IsInstalled == true && action == MainAction.Retry)
                SetButton(MainAction.Play, "GRAJ");
        }

        /// <summary>Przycisk robi to, co napisane na etykiecie.</summary>
        public async Task MainAsync()
        {
            // Dispatches on whatever Action the last state set.
            switch (Action)
            {
                case MainAction.Play:
                    Play();
                    break;
                case MainAction.Install:
                    await InstallAsync();
                    break;
                case MainAction.Cancel:
                    // InstallAsync catches the resulting OperationCanceledException and offers to
                    // resume.
                    busy?.Cancel();
                    break;
                case MainAction.Retry:
                    // Without an engine the start failed earlier, so the full start runs again;
                    // otherwise a quick refresh runs.
                    await (engine == null ? StartAsync() : RefreshAsync(false));
                    break;
                case MainAction.CloseGame:
                    StatusText = "Zamykanie gry…";
                    StatusBrush = TextBrush;
                    DetailText = "";
                    // Closing the game runs on the thread pool so the window stays responsive; the
                    // same plan is then installed again.
                    await Task.Run(() => engine!.Installer.CloseGame());
                    await InstallAsync();
                    break;
            }
        }

        /// <summary>
        /// Installs last.Plan, the plan from the latest refresh, and exits at once when busy or
        /// when there is no plan. fresh is captured before the install because the refresh
        /// afterwards replaces last.
        /// </summary>
        private async Task InstallAsync()
        {
            if (busy != null || last?.Plan == null) return;
            busy = new CancellationTokenSource();
            bool fresh = last!.Status == EngineStatus.NotInstalled;
            // The button becomes Cancel for the whole install.
            SetButton(MainAction.Cancel, "ANULUJ");
            StatusText = fresh ? "Instalowanie gry…" : "Pobieranie aktualizacji…";
            StatusBrush = TextBrush;
            tick.Start();
            bool ok = false;
            try
            {
                await engine!.InstallAsync(last.Plan, busy.Token);
                ok = true;
            }
            catch (OperationCanceledException)
            {
                StatusText = "Pobieranie wstrzymane.";
                StatusBrush = AccentBrush;
                DetailText = "Pobrane dane zostają na dysku: kliknij WZNÓW, aby dokończyć.";
                // Cancellation becomes a pause: the button offers Install again with the resume
                // label, and last still holds the same plan.
                SetButton(MainAction.Install, "WZNÓW");
            }
            catch (GameRunningException ex)
            {
                // Logs which game processes block the install, then offers to close them and
                // continue.
                Log.Write("gra uruchomiona: " + string.Join(", ", engine!.Installer.GameProcessNames()));
                ShowError(ex.Message, MainAction.CloseGame, "ZAMKNIJ GRĘ");
            }
            catch (Exception ex)
            {
                ShowError(LauncherEngine.Describe(ex), MainAction.Install, "PONÓW");
            }
            finally
            {
                tick.Stop();
                // Cleared before the follow-up refresh below, which would otherwise return without
                // doing anything.
                busy.Dispose(); busy = null;
            }
            if (ok)
            {
                // A quick refresh re-checks the result, and only if it reports Ready is its
                // generic text replaced by the install-specific message.
                await RefreshAsync(false);
                if (last?.Status == EngineStatus.Ready)
                {
                    StatusText = fresh ? "Gra zainstalowana. Gotowe do gry." : "Aktualizacja zakończona. Gotowe do gry.";
                    StatusBrush = OkBrush;
                }
            }
        }

        /// <summary>
        /// Runs every 200 ms while tick is on, copying the engine's shared progress object into the
        /// bar and texts; it returns early without an engine or before progress exists.
        /// </summary>
        private void UpdateProgress()
        {
            var pr = engine?.Progress;
            if (pr == null) return;
            switch (pr.Phase)
            {
                case Phase.Checking:
                case Phase.Verifying:
                    // Weryfikacja liczy każdy plik, więc wystarczy jej pasek plików.
                    if (pr.FilesTotal > 0)
                    {
                        IndeterminateChanged?.Invoke(false);
                        // Example: a Fraction of 0.254 shows as 25%.
                        double f = pr.Fraction;
                        Progress = f; ProgressAnimated?.Invoke(f);
                        PercentText = (f * 100).ToString("F0", CultureInfo.InvariantCulture) + "%";
                        StatusText = pr.Phase == Phase.Verifying ? "Weryfikacja plików gry…" : "Sprawdzanie plików gry…";
                        // Only the file name of the current path is shown, or nothing when none is
                        // set.
                        DetailText = $"{pr.FilesDone} / {pr.FilesTotal} plików · {Path.GetFileName(pr.CurrentFile ?? "")}";
                    }
                    break;
                case Phase.Downloading:
                    IndeterminateChanged?.Invoke(false);
                    double fraction = pr.Fraction;
                    double bps = pr.SampleSpeed();
                    // The byte counters are read with Interlocked.Read, so each 64-bit value is
                    // read whole while another thread updates it.
                    long left = Interlocked.Read(ref pr.BytesTotal) - Interlocked.Read(ref pr.BytesDone);
                    Progress = fraction;
                    ProgressAnimated?.Invoke(fraction);
                    PercentText = (fraction * 100).ToString("F0", CultureInfo.InvariantCulture) + "%";
                    string stats = Size(Interlocked.Read(ref pr.BytesDone)) + " / " + Size(Interlocked.Read(ref pr.BytesTotal));
                    // Speed and time left appear only above 1 KB/s, which also keeps the division
                    // away from zero. Example: 62,914,560 bytes left at 2,097,152 B/s gives 30 s,
                    // shown as 00:30.
                    DetailText = bps > 1024
                        ? $"{Size((long)bps)}/s · zostało {Eta(left / bps)} · {stats}"
                        : stats;
                    break;
                // The download is finished and files are being put in place, so the bar is held
                // full and only the file count changes.
                case Phase.Applying:
                    StatusText = "Instalowanie plików…";
                    DetailText = $"{pr.FilesDone} / {pr.FilesTotal}";
                    Progress = 1; ProgressAnimated?.Invoke(1);
                    PercentText = "100%";
                    break;
            }
        }

        /// <summary>
        /// Formats time left as mm:ss, or h:mm:ss from one hour up, after rounding up to a whole
        /// second; infinity or more than 99 hours gives --:--. Example: 125.3 s becomes 126 s,
        /// shown as 02:06, and 3,700 s shows as 1:01:40.
        /// </summary>
        private static string Eta(double seconds)
        {
            if (double.IsInfinity(seconds) || seconds > 99 * 3600) return "--:--";
            var t = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}" : $"{t.Minutes:D2}:{t.Seconds:D2}";
        }

        /// <summary>
        /// Launches the game with the saved nick and game server; a blank nick only shows a prompt
        /// and launches nothing.
        /// </summary>
        private void Play()
        {
            var nick = (settings.Nick ?? "").Trim();
            if (string.IsNullOrEmpty(nick))
            {
                StatusText = "Ustaw nick w ustawieniach.";
                StatusBrush = AccentBrush;
                return;
            }
            try
            {
                // When CleanLeftoversIsLive returns true, a second copy is refused with an
                // explanation.
                if (engine!.Installer.CleanLeftoversIsLive())
                {
                    StatusText = "Gra już jest uruchomiona.";
                    StatusBrush = AccentBrush;
                    DetailText = "Druga kopia nie wejdzie na serwer z tym samym nickiem.";
                    return;
                }
                var p = engine!.Installer.Launch(settings.GameServer, nick);
                StatusText = "Gra uruchomiona. Powodzenia, " + nick + "!";
                StatusBrush = OkBrush;
                DetailText = "";
                // Obserwujemy proces gry: jeśli zamknie się zaraz po starcie,
                // launcher wraca na wierzch i pokazuje, gdzie szukać logu.
                WatchEarlyExit(p);
                // Closes or minimises the launcher according to the saved setting.
                if (settings.CloseOnPlay)
                    RequestClose?.Invoke();
                else
                    RequestMinimize?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error("uruchamianie gry", ex);
                // On failure the button keeps Play, so another attempt is one click away.
                ShowError(ex.Message, MainAction.Play, "GRAJ");
            }
        }

        /// <summary>
        /// Watches a just-started game from a thread-pool task for up to 30 seconds; a null process
        /// means there is nothing to watch, and the process object is disposed when the watch ends.
        /// </summary>
        private void WatchEarlyExit(Process? proc)
        {
            if (proc == null) return;
            var started = DateTime.Now;
            _ = Task.Run(() =>
            {
                try
                {
                    // Gra zamknęła się w ciągu pół minuty: prawie na pewno
                    // problem zaraz po starcie, nie normalna rozgrywka.
                    if (!proc.WaitForExit(30000)) return;
                    int code = proc.ExitCode;
                    // Appending Low to the LocalApplicationData path gives the LocalLow folder,
                    // under which this path points at the game's Player.log.
                    string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low", "DALSATRA", "DALSATRA World", "Player.log");
                    Log.Write($"gra zamknęła się po {(DateTime.Now - started).TotalSeconds:F0} s, kod {code}; log gry: {log}");
                    // Exit code 0 after more than 10 s counts as a normal quit. Any other exit
                    // within the 30 s is reported: code 0 after 5 s and code 1 after 20 s both
                    // bring the launcher back.
                    if (code == 0 && (DateTime.Now - started).TotalSeconds > 10) return;
                    StatusText = "Gra zamknęła się zaraz po starcie.";
                    StatusBrush = BadBrush;
                    DetailText = "Log gry: " + log;
                    RequestRestore?.Invoke();
                }
                catch (Exception ex) { Log.Error("obserwacja gry", ex); }
                finally { proc.Dispose(); }
            });
        }

        /// <summary>Prosi widok o przywrócenie okna launchera.</summary>
        public event Action? RequestRestore;

        /// <summary>
        /// A light server check that is skipped while an operation runs or before the engine
        /// exists; both calls share one 8-second timeout.
        /// </summary>
        private async Task PollAsync()
        {
            if (busy != null || engine == null) return;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var s = await engine!.Client.GetStatusAsync(cts.Token);
                var ch = await engine!.Client.GetChannelAsync(settings.Channel, cts.Token);
                // Serwer wrócił albo na bieżącym kanale jest nowy build:
                // pełne odświeżenie.
                if (last == null || last.Server == null || ch != null && ch.Build != last.Channel?.Build)
                {
                    await RefreshAsync(false);
                    return;
                }
                // Otherwise only the status strip is updated, and the rest of the panel keeps the
                // last refresh.
                ServerText = "ONLINE";
                ServerBrush = OkBrush;
                PingText = s.PingMs + " ms";
                PlayersText = s.Players?.ToString(CultureInfo.InvariantCulture) ?? "—";
                ShowGame(s.GameServerOnline);
            }
            catch (Exception)
            {
                // Any failure, including the timeout, marks the server offline; the player count
                // and game status keep their last values.
                ServerText = "OFFLINE";
                ServerBrush = BadBrush;
                PingText = "";
            }
        }

        /// <summary>
        /// Copies stored settings into the edit fields, dropping unsaved edits and any message, and
        /// reselects the current channel in the list.
        /// </summary>
        public void LoadEditFields()
        {
            EditNick = settings.Nick;
            EditGameServer = settings.GameServer;
            EditGameDir = settings.GameDir;
            EditShortcut = settings.DesktopShortcut;
            EditCloseOnPlay = settings.CloseOnPlay;
            SettingsMessage = "";
            foreach (var c in Channels) c.Selected = c.Name == settings.Channel;
        }

        /// <summary>
        /// Checks a folder picked in the dialog and puts it into EditGameDir only; nothing is
        /// stored until SaveSettingsAsync.
        /// </summary>
        public void ChooseFolder(string picked)
        {
            if (string.IsNullOrWhiteSpace(picked)) return;
            var path = picked;

            try
            {
                // Niepusty folder bez instalacji gry: gra trafi do podfolderu.
                if (!Directory.Exists(Path.Combine(path, ".dalsatra")) && Directory.Exists(path) &&
                    Directory.EnumerateFileSystemEntries(path).Any())
                {
                    path = Path.Combine(path, "DALSATRA");
                }
                // Constructing a GameInstaller serves as the check; if it throws, its message is
                // shown and EditGameDir stays unchanged.
                _ = new GameInstaller(path);
                EditGameDir = path;
                SettingsMessage = path != picked ? "Folder nie jest pusty, gra trafi do podfolderu DALSATRA." : "";
            }
            catch (Exception ex)
            {
                SettingsMessage = ex.Message;
            }
        }

        /// <summary>Zapisuje ustawienia. True, kiedy wszystko poszło.</summary>
        public async Task<bool> SaveSettingsAsync()
        {
            // Validation comes first, so a rejected nick changes nothing: it must be non-blank
            // after trimming and free of control characters and double quotes.
            var nick = (EditNick ?? "").Trim();
            if (nick.Length == 0) { SettingsMessage = "Nick nie może być pusty."; return false; }
            if (nick.Any(c => char.IsControl(c) || c == '"')) { SettingsMessage = "Nick zawiera niedozwolone znaki."; return false; }

            var server = (EditGameServer ?? "").Trim();
            // A blank server falls back to the default from config.
            if (server.Length == 0) server = config.GameServer;
            // Uses the selected channel, or the current one when nothing is selected.
            var channel = Channels.FirstOrDefault(c => c.Selected)?.Name ?? settings.Channel;

            // Only a new folder (compared case-insensitively) or a new channel affects the
            // install, and such a change is refused while a refresh or install runs.
            bool changesInstall = !string.Equals(settings.GameDir, EditGameDir, StringComparison.OrdinalIgnoreCase)
                || settings.Channel != channel;
            if (changesInstall && busy != null)
            {
                SettingsMessage = "Poczekaj na koniec pobierania albo je anuluj.";
                return false;
            }

            settings.Nick = nick;
            settings.GameServer = server;
            settings.GameDir = EditGameDir;
            settings.Channel = channel;
            // The desktop shortcut is created or removed only when the checkbox changed.
            if (settings.DesktopShortcut != EditShortcut)
                Shortcut.Set(EditShortcut, Paths.ExePath);
            settings.DesktopShortcut = EditShortcut;
            settings.CloseOnPlay = EditCloseOnPlay;
            try { settings.Save(); }
            catch (Exception ex) { SettingsMessage = "Nie udało się zapisać ustawień: " + ex.Message; return false; }

            ChannelText = settings.Channel;
            // A folder or channel change needs a fresh refresh; nick, server and close-on-play are
            // read from settings by Play at the next launch.
            if (changesInstall)
            {
                // Without an engine (its creation failed at start) the start is run again with the
                // new settings.
                if (engine == null) { await StartAsync(); return true; }
                // The engine was constructed with this settings instance; Reconfigure is called
                // before the refresh that checks the new folder or channel.
                engine.Reconfigure();
                await RefreshAsync(false);
            }
            return true;
        }

        /// <summary>Naprawa: ten sam mechanizm co aktualizacja, ale z pełną weryfikacją plików.</summary>
        public async Task RepairAsync()
        {
            // Runs a full verification first; if it finds files to fetch or delete, the normal
            // install path handles them.
            if (busy != null) return;
            await RefreshAsync(fullVerify: true);
            if (last?.Status == EngineStatus.UpdateAvailable || last?.Status == EngineStatus.NotInstalled)
            {
                // The count is taken before InstallAsync because the refresh inside it replaces
                // last. Example: 3 files to download and 1 to delete report 4.
                int n = last!.Plan!.ToDownload.Count + last.Plan.ToDelete.Count;
                await InstallAsync();
                if (last?.Status == EngineStatus.Ready)
                {
                    StatusText = "Naprawiono pliki gry (" + n + ").";
                    StatusBrush = OkBrush;
                }
            }
        }

        public string GameDir => settings.GameDir;
        /// <summary>
        /// Stops whichever refresh or install holds busy; with none running, it does nothing.
        /// </summary>
        public void Cancel() => busy?.Cancel();

        // =============== dane poglądowe (tryb demo) ==================

        public void LoadDemo(string state)
        {
            // Fills the panel from an invented result without an engine or network: the state
            // ready or offline picks those screens, and any other value shows a download in
            // progress.
            var now = DateTime.UtcNow;
            var r = new RefreshResult
            {
                Status = EngineStatus.UpdateAvailable,
                Server = new ServerStatus { Ok = true, PingMs = 14, Channels = new[] { "stable", "beta" }, GameServerOnline = true },
                Installed = new InstallState { Build = "20261112-201544" },
                Channel = new ChannelInfo
                {
                    Channel = "stable",
                    Build = "20261114-031200",
                    Date = now.AddMinutes(-42).ToString("o"),
                    Notes = "Ławice mgły gęstnieją ku środkowi i rzedną na szerszym obrzeżu. Amunicja w jednym stosie na rodzaj; nowy hełm, spodnie, buty i rękawice.",
                    Changelog =
                    {
                        new ChangelogEntry { Build = "20261114-031200", Date = now.AddMinutes(-42).ToString("o"), Notes = "Ławice mgły gęstnieją ku środkowi i rzedną na szerszym obrzeżu." },
                        new ChangelogEntry { Build = "20261113-221010", Date = now.AddHours(-6).ToString("o"), Notes = "Bez trybu pełnoekranowego na wyłączność: na Direct3D 12 łańcuch wymiany padał przy wejściu do świata." },
                        new ChangelogEntry { Build = "20261112-201544", Date = now.AddDays(-1).ToString("o"), Notes = "Amunicja w jednym nielimitowanym stosie na rodzaj; hełm, spodnie, buty i rękawice." },
                    },
                },
                News = new[]
                {
                    new NewsItem { Title = "Nowa mapa: miasto nad rzeką", Date = now.AddHours(-3).ToString("o"), Tag = "mapa", Text = "Śródmieście, stadion, metro i kanały. Mała, gęsta mapa do walk na krótki dystans." },
                    new NewsItem { Title = "Testy w sobotę o 20:00", Date = now.AddDays(-1).ToString("o"), Tag = "event", Text = "Zbiórka na serwerze. Zaktualizuj grę wcześniej, żeby nie czekać na pobieranie." },
                    new NewsItem { Title = "Mgła jak dym", Date = now.AddDays(-2).ToString("o"), Text = "Widoczność zależy teraz od metrów dymu na linii wzroku." },
                },
            };
            // The shared display methods are reused, so the demo shows the same server, channel
            // and feed formatting as a real refresh.
            ShowServer(r);
            ShowFeeds(r);
            BuildText = "zainstalowany build 20261112-201544";
            CanRepair = true;

            switch (state)
            {
                case "ready":
                    StatusText = "Gra jest aktualna. Gotowe do gry.";
                    DetailText = "Build 20261114-031200 · 412 plików · 1.37 GB";
                    Progress = 1; PercentText = ""; SetButton(MainAction.Play, "GRAJ");
                    break;
                case "offline":
                    ServerText = "OFFLINE"; ServerBrush = BadBrush; PingText = "";
                    StatusText = "Serwer aktualizacji jest niedostępny.";
                    StatusBrush = AccentBrush;
                    DetailText = "Możesz grać w zainstalowaną wersję (build 20261112-201544).";
                    SetButton(MainAction.Play, "GRAJ");
                    break;
                default:
                    StatusText = "Pobieranie aktualizacji…";
                    DetailText = "18.4 MB/s · zostało 00:41 · 862.3 MB / 1.37 GB";
                    Progress = 0.63; PercentText = "63%";
                    SetButton(MainAction.Cancel, "ANULUJ");
                    break;
            }
            // Raised once at the end so the bar matches whichever Progress the chosen state set.
            ProgressAnimated?.Invoke(Progress);
        }

        // ===================== pędzle ========================================

        private static readonly Brush AccentBrush = Freeze(242, 162, 12);
        /// <summary>
        /// Colours shared by every instance; frozen WPF brushes cannot change and can be used from
        /// any thread.
        /// </summary>
        private static readonly Brush OkBrush = Freeze(140, 200, 75);
        private static readonly Brush BadBrush = Freeze(229, 83, 61);
        private static readonly Brush TextBrush = Freeze(236, 233, 225);
        private static readonly Brush DimBrush = Freeze(95, 103, 111);
        private static readonly Brush LineBrush = Freeze(58, 66, 75);
        private static readonly Brush MutedBrush = Freeze(149, 156, 163);
        /// <summary>
        /// Builds an opaque solid brush from RGB bytes and freezes it.
        /// </summary>
        private static Brush Freeze(byte r, byte g, byte b)
        {
            var s = new SolidColorBrush(Color.FromRgb(r, g, b));
            s.Freeze();
            return s;
        }
    }
}
