/*
 * Runs Windows Update Agent work for clients. QueryHistory answers at once. SearchDownloadInstall
 * and UpgradeWua hand a work function to Run, which starts it on a background task and publishes
 * the progress and final args through the shared EventAggregator. The _runs map holds one
 * CancellationTokenSource per running Cmd: Run adds it, the task removes it before publishing the
 * last message, and Cancel signals it. Starting the same Cmd again throws until the first run has
 * finished, but different Cmds may run at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Check.R.Shared;
using NLog;
using Wua.Core.Svc;
using Wua.Core.Svc.Args;
using Wua.Core.Svc.Contract;
using WUApiLib;

namespace Wua.Engine
{
    /// <summary>
    /// Drives the Windows Update Agent. Long runs work in the background and publish their
    /// progress through the aggregator. Each Cmd runs once at a time and can be canceled.
    /// </summary>
    public class WuaEngine
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly EventAggregator _eventAggregator;
        /// <summary>
        /// Keyed by Cmd, so there is at most one run per command. TryAdd in Run is the gate, and
        /// TryRemove at the end of the task opens it again.
        /// </summary>
        private readonly ConcurrentDictionary<Cmd, CancellationTokenSource> _runs =
            new ConcurrentDictionary<Cmd, CancellationTokenSource>();

        public WuaEngine(EventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// The whole history, newest first.
        /// </summary>
        public WuaUpdateHistoryEntry[] QueryHistory()
        {
            var searcher = new UpdateSession().CreateUpdateSearcher();
            // Asks for every entry from index 0 up to the total count, so the whole history is
            // read in one query.
            var history = searcher.QueryHistory(0, searcher.GetTotalHistoryCount());
            var entries = new List<WuaUpdateHistoryEntry>();

            for (var i = 0; i < history.Count; i++)
            {
                var entry = history[i];

                entries.Add(new WuaUpdateHistoryEntry
                {
                    Date = entry.Date,
                    Title = entry.Title,
                    Operation = entry.Operation.ToString(),
                    Result = entry.ResultCode.ToString()
                });
            }

            // Entries with equal dates keep their query order, because OrderByDescending is a
            // stable sort.
            return entries.OrderByDescending(e => e.Date).ToArray();
        }

        /// <summary>
        /// Downloads and installs the updates found one by one; a cancel stops before the next
        /// update, and the first update that fails ends the run.
        /// </summary>
        public void SearchDownloadInstall(Guid clientId, WuaOptions options)
        {
            // A null options or a null Criteria falls back to searching for every update that is
            // not yet installed.
            var criteria = options?.Criteria ?? "IsInstalled=0";

            // A local builder, so every message of this run carries the client ID and the command.
            // Run also uses it to shape the Canceled and Failed messages.
            WuaArgs Args(WuaState state, string message) => new WuaArgs
            {
                ClientId = clientId, Cmd = Cmd.SearchDownloadInstall, State = state, Message = message
            };

            Run(Cmd.SearchDownloadInstall, Args, token =>
            {
                var session = new UpdateSession();

                // Published before the search, which blocks, so clients see Searching with the
                // criteria as the message.
                _eventAggregator.Publish(Args(WuaState.Searching, criteria));
                var updates = session.CreateUpdateSearcher().Search(criteria).Updates;

                // When there is nothing to do, the run completes with no Updates and with
                // RebootRequired false.
                if (updates.Count == 0)
                    return Args(WuaState.Completed, "No updates were found.");

                var installed = new List<string>();
                var rebootRequired = false;

                for (var i = 0; i < updates.Count; i++)
                {
                    // Checked only before each update, so a cancel during a download or install
                    // takes effect once that update is done. The Canceled message carries no list
                    // of what was installed.
                    token.ThrowIfCancellationRequested();

                    var update = updates[i];
                    // Each update gets its own collection, so each download and install result
                    // belongs to one title.
                    var single = new UpdateCollection();
                    single.Add(update);

                    _eventAggregator.Publish(Args(WuaState.Downloading, update.Title));
                    var downloader = session.CreateUpdateDownloader();
                    downloader.Updates = single;
                    var downloadResult = downloader.Download().ResultCode;

                    // Any code other than orcSucceeded, including orcSucceededWithErrors, ends the
                    // run as Failed, and the later updates are not attempted.
                    if (downloadResult != OperationResultCode.orcSucceeded)
                        return Args(WuaState.Failed, $"Download failed: {update.Title} ({downloadResult})");

                    _eventAggregator.Publish(Args(WuaState.Installing, update.Title));
                    var installer = session.CreateUpdateInstaller();
                    installer.Updates = single;
                    var installationResult = installer.Install();

                    if (installationResult.ResultCode != OperationResultCode.orcSucceeded)
                        return Args(WuaState.Failed, $"Install failed: {update.Title} ({installationResult.ResultCode})");

                    installed.Add(update.Title);
                    // One update that needs a reboot is enough: results of false, true, false give
                    // true.
                    rebootRequired |= installationResult.RebootRequired;
                }

                // For example, three installed updates give the message "Installed updates: 3."
                // with their titles in Updates.
                var completed = Args(WuaState.Completed, $"Installed updates: {installed.Count}.");
                completed.Updates = installed.ToArray();
                completed.RebootRequired = rebootRequired;

                return completed;
            });
        }

        /// <summary>
        /// Runs the WUA installer when the agent is older than info.Version.
        /// </summary>
        public void UpgradeWua(Guid clientId, WuaAgentInfo info)
        {
            // Checked before Run, so a null info throws to the caller instead of becoming a Failed
            // message.
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            WuaUpgradeAgrs Args(WuaState state, string message, string currentVersion = null) => new WuaUpgradeAgrs
            {
                ClientId = clientId, Cmd = Cmd.WuaUpgradeCheck, State = state, Message = message,
                CurrentVersion = currentVersion, RequiredVersion = info.Version
            };

            // Adapts the three-parameter builder to Run's two-parameter shape, so the Canceled and
            // Failed messages that Run builds have no CurrentVersion.
            Run(Cmd.WuaUpgradeCheck, (state, message) => Args(state, message), token =>
            {
                var currentVersion = WuaVersion.GetWuaVersion();

                // Compares as System.Version, part by part as numbers: 7.6.7600.256 is below
                // 7.6.7600.320. A string that does not parse throws, and the run becomes Failed.
                if (Version.Parse(currentVersion) >= Version.Parse(info.Version))
                    return Args(WuaState.Completed, "Windows Update Agent is up to date.", currentVersion);

                // The last point where a cancel is honored; once the installer starts, the run
                // goes on to the end.
                token.ThrowIfCancellationRequested();
                _eventAggregator.Publish(Args(WuaState.Installing, info.InstallerPath, currentVersion));

                // Blocks the background task until the installer exits. The switches ask for a
                // silent install without a restart.
                var exitCode = WuaUtils.Run(info.InstallerPath, "/quiet /norestart");

                // Exit code 0 counts as success and reads the version again. Any other code fails
                // and reports the version found before.
                return exitCode == 0
                    ? Args(WuaState.Completed, "Windows Update Agent is upgraded.", WuaVersion.GetWuaVersion())
                    : Args(WuaState.Failed, $"The installer exited with code {exitCode}.", currentVersion);
            });
        }

        /// <summary>
        /// Only signals the token: the run stops at its next check and then publishes Canceled. It
        /// throws when the cmd is not in the map, including a run that has just finished.
        /// </summary>
        public void Cancel(Cmd cmd)
        {
            if (!_runs.TryGetValue(cmd, out var cancellation))
                throw new InvalidOperationException($"{cmd} is not running.");

            cancellation.Cancel();
        }

        /// <summary>
        /// Starts work in the background unless cmd runs already, and publishes what it returns,
        /// or Canceled, or Failed with the error. The run ends before that last message, so a
        /// client that receives it may start the next run.
        /// </summary>
        private void Run<T>(Cmd cmd, Func<WuaState, string, T> args, Func<CancellationToken, T> work)
        {
            var cancellation = new CancellationTokenSource();

            // TryAdd is atomic, so two starts of the same cmd at the same time cannot both
            // succeed; the second one throws to its caller.
            if (!_runs.TryAdd(cmd, cancellation))
                throw new InvalidOperationException($"{cmd} is running already.");

            // Returns at once, so callers learn the outcome only through the published messages.
            Task.Run(() =>
            {
                T last;

                try
                {
                    last = work(cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation through the token becomes a Canceled message built by the
                    // caller's args function.
                    last = args(WuaState.Canceled, $"{cmd} is canceled.");
                }
                catch (Exception ex)
                {
                    // Any other error is logged and sent as Failed, with the exception's message
                    // as the text.
                    Logger.Error(ex);
                    last = args(WuaState.Failed, ex.Message);
                }

                // After this point, Cancel for this cmd throws, because the cmd is no longer in
                // the map.
                _runs.TryRemove(cmd, out _);
                // Published on the background thread, so handlers run there.
                _eventAggregator.Publish(last);
            });
        }
    }
}
