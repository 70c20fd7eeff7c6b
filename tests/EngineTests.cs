using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Wua.Core.Svc;
using Wua.Core.Svc.Args;
using Wua.Core.Svc.Contract;
using Xunit;

namespace UpdateAgent.Tests
{
    [Collection("Agent")]
    public class EngineTests
    {
        private readonly AgentFixture _agent;

        public EngineTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// The state of the WUA stand-in: its version, updates and an empty history.
        /// </summary>
        private static void Catalogue(string updates, string version = "7.6.7600.256")
        {
            File.WriteAllText(Path.Combine(AgentFixture.BaseDirectory, "wua.xml"),
                $"<wua agentVersion='{version}'>{updates}<history /></wua>");
        }

        private void Command(Cmd cmd, object data)
        {
            _agent.Service.Command(_agent.ClientId, cmd, data);
            Assert.Equal(SvcState.Ok, _agent.Next().State);
        }

        /// <summary>
        /// The progress packets of a run, up to and with the last one.
        /// </summary>
        private List<SvcPacket> Progress()
        {
            var progress = new List<SvcPacket>();
            WuaState? state;

            do
            {
                var packet = _agent.Next();
                // Search and install runs report through WuaArgs and agent upgrades through
                // WuaUpgradeAgrs. Packets with neither, such as acknowledgements and logs, are
                // skipped.
                state = packet.WuaArgs?.State ?? packet.WuaUpgradeAgrs?.State;

                // The loop stops at the first state not less than Completed. The tests expect
                // Failed and Canceled to end a run, so those states must also order at or after
                // Completed; otherwise Next fails after 30 seconds.
                if (state != null)
                    progress.Add(packet);
            } while (state == null || state < WuaState.Completed);

            return progress;
        }

        [Fact]
        public void SearchDownloadInstallInstallsEachUpdate()
        {
            Catalogue("<update id='1' title='A' reboot='true' /><update id='2' title='B' />");

            Command(Cmd.SearchDownloadInstall, null);
            var progress = Progress().Select(p => p.WuaArgs).ToList();

            // Searching comes once. Then each update is downloaded and installed in catalogue
            // order, with the update's title as the message, so A, A, B, B follow Searching.
            Assert.Equal("Searching Downloading Installing Downloading Installing Completed", string.Join(" ", progress.Select(a => a.State)));
            Assert.Equal(new[] { "A", "A", "B", "B" }, progress.Skip(1).Take(4).Select(a => a.Message));
            Assert.Equal(new[] { "A", "B" }, progress.Last().Updates);
            // Only A has reboot='true', yet the final packet asks for a reboot, so one update is
            // enough to require it.
            Assert.True(progress.Last().RebootRequired);
            // The titles are sorted before the comparison, so the order of the history is not
            // tested.
            Assert.Equal(new[] { "A", "B" }, _agent.Service.GetHistory().Select(e => e.Title).OrderBy(t => t));

            // Both updates are installed now, so IsInstalled=0 finds none. The run still
            // completes, with Updates null rather than an empty list.
            Command(Cmd.SearchDownloadInstall, new WuaOptions { Criteria = "IsInstalled=0" });
            var second = Progress().Last().WuaArgs;
            Assert.Equal(WuaState.Completed, second.State);
            Assert.Null(second.Updates);
        }

        [Fact]
        public void FailedInstallEndsTheRun()
        {
            // A's install fails with orcFailed, and the tests expect the run to end Failed with a
            // message that names A.
            Catalogue("<update id='1' title='A' installResult='orcFailed' /><update id='2' title='B' />");

            Command(Cmd.SearchDownloadInstall, null);
            var last = Progress().Last().WuaArgs;

            Assert.Equal(WuaState.Failed, last.State);
            Assert.Contains("A", last.Message);
        }

        [Fact]
        public void CancelStopsBeforeTheNextUpdate()
        {
            // A's downloadDelay of 2000 leaves time to send Cancel while A is still downloading.
            Catalogue("<update id='1' title='A' downloadDelay='2000' /><update id='2' title='B' />");

            Command(Cmd.SearchDownloadInstall, null);
            // Packets are discarded until the first Downloading, so the cancel arrives in the
            // middle of A's download.
            while (_agent.Next().WuaArgs?.State != WuaState.Downloading)
            {
            }

            Command(Cmd.Cancel, Cmd.SearchDownloadInstall);
            Assert.Equal(WuaState.Canceled, Progress().Last().WuaArgs.State);
            // The run is canceled before B, so B never reaches the history.
            Assert.DoesNotContain(_agent.Service.GetHistory(), e => e.Title == "B");

            // With no run left to cancel, the Ok acknowledgement that Command consumes is followed
            // by an Error packet.
            Command(Cmd.Cancel, Cmd.SearchDownloadInstall);
            Assert.Equal(SvcState.Error, _agent.Next().State);
        }

        [Fact]
        public void WuaUpgradeCheckRunsTheInstallerWhenOlder()
        {
            // The installer's version .320 is newer than Catalogue's default .256, so the check
            // must run the installer.
            var info = new WuaAgentInfo { Version = "7.6.7600.320", InstallerPath = Path.Combine(AgentFixture.BaseDirectory, "WindowsUpdateAgent.exe") };
            Catalogue("");

            Command(Cmd.WuaUpgradeCheck, info);
            var progress = Progress().Select(p => p.WuaUpgradeAgrs).ToList();
            Assert.Equal("Installing Completed", string.Join(" ", progress.Select(a => a.State)));
            Assert.Equal("7.6.7600.320", progress.Last().CurrentVersion);
            Assert.Equal("7.6.7600.320", XElement.Parse(_agent.Service.ExecuteCmd(SyncCmd.WuaVersion, null)).Value);

            Command(Cmd.WuaUpgradeCheck, info);
            // With equal versions, the run reports only Completed and does not install.
            Assert.Equal(WuaState.Completed, Progress().Single().WuaUpgradeAgrs.State);

            // A null WuaAgentInfo gets the acknowledgement followed by an Error packet.
            Command(Cmd.WuaUpgradeCheck, null);
            Assert.Equal(SvcState.Error, _agent.Next().State);

            // The catalogue is reset to .256 so that an upgrade is needed again; the missing
            // installer file then makes the run end Failed.
            Catalogue("");
            info.InstallerPath += ".missing";
            Command(Cmd.WuaUpgradeCheck, info);
            Assert.Equal(WuaState.Failed, Progress().Last().WuaUpgradeAgrs.State);
        }
    }
}
