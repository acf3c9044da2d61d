/*
 * Turns server status, news, the channel manifest and the local install into one RefreshResult for
 * the main screen, and runs downloads and apply for a plan. RefreshAsync first recovers any
 * interrupted apply, then queries the update client and asks GameInstaller for a plan.
 * InstallAsync takes that plan. Both report through the one shared InstallProgress. Reconfigure
 * must run after channel or path settings change, because the client and installer are built from
 * them.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsatra.Launcher.Core
{
    public enum EngineStatus { Ready, UpdateAvailable, NotInstalled, Offline, OfflineNotInstalled, NoChannel }

    public sealed class RefreshResult
    {
        public EngineStatus Status;
        public ServerStatus Server;
        public ChannelInfo Channel;
        public InstallState Installed;
        public InstallPlan Plan;
        public string Error;
        public NewsItem[] News = new NewsItem[0];

        public bool CanPlay
        {
            get
            {
                // Play is allowed offline with an install, or when the channel is missing but a
                // local install exists; NotInstalled and UpdateAvailable block it.
                return Status == EngineStatus.Ready ||
                       Status == EngineStatus.Offline ||
                       (Status == EngineStatus.NoChannel && Installed != null);
            }
        }
    }

    public sealed class LauncherEngine : IDisposable
    {
        public LauncherConfig Config { get; private set; }
        public Settings Settings { get; private set; }
        public UpdateClient Client { get; private set; }
        public GameInstaller Installer { get; private set; }
        public InstallProgress Progress { get; private set; }

        public LauncherEngine(LauncherConfig config, Settings settings)
        {
            Config = config;
            Settings = settings;
            Progress = new InstallProgress();
            Reconfigure();
        }

        /// <summary>Call after Settings (channel, paths) change.</summary>
        public void Reconfigure()
        {
            // The old client is disposed before it is replaced. The installer is rebuilt from the
            // current GameDir.
            if (Client != null) Client.Dispose();
            Client = new UpdateClient(Config.UpdateUrl);
            Installer = new GameInstaller(Settings.GameDir);
        }

        /// <summary>
        /// Everything needed to render the main screen: server status, channel
        /// manifest and local install state, combined into one decision.
        /// </summary>
        public async Task<RefreshResult> RefreshAsync(bool fullVerify, CancellationToken ct)
        {
            var r = new RefreshResult();
            Progress.Reset(Phase.Checking, 0, 0);

            // Recovery runs before LoadState, so the state that is read reflects a completed or
            // rolled-back apply.
            await Task.Run(() => Installer.RecoverInterruptedApply(), ct).ConfigureAwait(false);
            r.Installed = Installer.IsInstalled ? Installer.LoadState() : null;

            ServerStatus status;
            try
            {
                status = await Client.GetStatusAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                r.Status = r.Installed != null ? EngineStatus.Offline : EngineStatus.OfflineNotInstalled;
                r.Error = Describe(e);
                Progress.Phase = Phase.Idle;
                return r;
            }
            r.Server = status;

            // News is optional: a failure leaves the empty array from RefreshResult.
            try { r.News = await Client.GetNewsAsync(ct).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { }

            r.Channel = await Client.GetChannelAsync(Settings.Channel, ct).ConfigureAwait(false);
            // A missing channel ends the refresh with no plan; Installed stays set, so CanPlay can
            // still be true.
            if (r.Channel == null) { r.Status = EngineStatus.NoChannel; Progress.Phase = Phase.Idle; return r; }

            var manifest = await Client.GetManifestAsync(r.Channel, ct).ConfigureAwait(false);
            r.Plan = await Task.Run(
                () => Installer.Plan(manifest, r.Channel.Channel, fullVerify, Progress, ct), ct)
                .ConfigureAwait(false);

            if (r.Plan.UpToDate)
            {
                // The files match but the recorded build differs, or there is no record. Example:
                // Installed is null, so null != manifest.Build. Apply then runs with no progress
                // object before the state is reloaded.
                if (r.Installed?.Build != manifest.Build)
                    await Task.Run(() => Installer.Apply(r.Plan, null), ct).ConfigureAwait(false);
                r.Installed = Installer.LoadState();
                r.Status = EngineStatus.Ready;
            }
            else
            {
                r.Status = r.Installed != null ? EngineStatus.UpdateAvailable : EngineStatus.NotInstalled;
            }

            // Every normal return sets Idle; exceptions after the status call propagate without
            // resetting Progress.
            Progress.Phase = Phase.Idle;
            return r;
        }

        /// <summary>Download + apply the plan produced by RefreshAsync.</summary>
        public async Task InstallAsync(InstallPlan plan, CancellationToken ct)
        {
            // The download step is skipped when nothing needs fetching, but Apply still runs.
            if (plan.ToDownload.Count > 0)
                await Installer.DownloadAsync(Client, plan, Progress, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // No token is passed here, so once Apply starts it is not cancelled.
            await Task.Run(() => Installer.Apply(plan, Progress)).ConfigureAwait(false);
            Progress.Phase = Phase.Done;
        }

        /// <summary>
        /// The full exception is logged first. Aggregate wrappers and HttpRequestException wrappers
        /// are then unwrapped to pick a fixed message for timeouts, lost connections or access
        /// denial; anything else returns the exception text.
        /// </summary>
        public static string Describe(Exception e)
        {
            Log.Error("aktualizacja", e);
            while (e is AggregateException ae && ae.InnerException != null) e = ae.InnerException;
            if (e is TaskCanceledException || e is OperationCanceledException)
                return "Przekroczono czas oczekiwania na serwer.";
            var http = e as HttpRequestException;
            if (http != null && http.InnerException != null) e = http.InnerException;
            if (e is System.Net.WebException)
                return "Brak połączenia z serwerem aktualizacji. Sprawdź połączenie z internetem.";
            if (e is UnauthorizedAccessException)
                return e.Message + " (antywirus albo brak uprawnień do folderu gry)";
            return e.Message;
        }

        public void Dispose()
        {
            if (Client != null) Client.Dispose();
        }
    }
}
