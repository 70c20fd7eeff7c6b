/*
 * These tests check the synchronous commands that describe and configure the machine, and the
 * commands that start external programs. The tests expect those programs to append their command
 * lines to stubs.log beside the executable. Each such test deletes that file first, so only the
 * lines from its own commands count.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Wua.Core.Svc;
using Wua.Core.Svc.Contract;
using Xunit;

namespace UpdateAgent.Tests
{
    [Collection("Agent")]
    public class UtilsTests
    {
        private static readonly string StubsLog = Path.Combine(AgentFixture.BaseDirectory, "stubs.log");

        private readonly AgentFixture _agent;

        public UtilsTests(AgentFixture agent)
        {
            _agent = agent;
        }

        private XElement Body(SyncCmd cmd, object data = null)
        {
            return XElement.Parse(_agent.Service.ExecuteCmd(cmd, data)).Element("body");
        }

        [Fact]
        public void UuidAndNetworkParametersDescribeTheMachine()
        {
            // /etc/machine-id holds 32 hex digits without dashes, hence the "N" format. Uuid must
            // answer the same GUID.
            var machineId = Guid.ParseExact(File.ReadAllText("/etc/machine-id").Trim(), "N");

            Assert.Equal(machineId, Guid.Parse(Body(SyncCmd.Uuid).Value));
            Assert.Equal(Dns.GetHostName(), (string)Body(SyncCmd.NetworkParameters).Element("network").Attribute("host"));
        }

        [Fact]
        public void SetUpMachineToWsusWritesWhatMachineSettingsReads()
        {
            var config = new WuaWsusConfig { Server = "http://wsus:8530", TargetGroup = "Tests" };
            File.Delete(StubsLog);

            // Setting up WSUS answers with an empty body.
            Assert.Empty(Body(SyncCmd.SetUpMachineToWsus, config).Elements());
            // MachineSettings answers one element, and its children are read as settings keyed by
            // their local names.
            var settings = Body(SyncCmd.MachineSettings, config).Elements().Single().Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            Assert.Equal(config.Server, settings["StatusServer"]);
            Assert.Equal(config.TargetGroup, settings["TargetGroup"]);
            // Setting up WSUS also runs wuauclt.exe /detectnow.
            Assert.Contains("wuauclt.exe /detectnow", File.ReadAllLines(StubsLog));

            config.Server = "http://other:8530";
            // For a config whose server differs from the one set up, MachineSettings answers with
            // an empty body.
            Assert.Empty(Body(SyncCmd.MachineSettings, config).Elements());
            // Without a config, the error reaches the client as a FaultException.
            Assert.Throws<FaultException>(() => Body(SyncCmd.SetUpMachineToWsus));
        }

        [Fact]
        public void RestartAndWuaucltCommandsRunTheirPrograms()
        {
            File.Delete(StubsLog);

            _agent.Service.ServiceCommand(_agent.ClientId, SvcCmd.Restart, new RebootOptions { Delay = 60, Message = "Updates" });
            _agent.Service.ServiceCommand(_agent.ClientId, SvcCmd.Restart, null);
            foreach (var cmd in new[] { Cmd.DetectNow, Cmd.ReportNow, Cmd.ShowWu })
                _agent.Service.Command(_agent.ClientId, cmd, null);
            // Five commands were sent, so five Ok acknowledgements are read.
            for (var i = 0; i < 5; i++)
                Assert.Equal(SvcState.Ok, _agent.Next().State);

            // A restart with options passes the delay and the message to shutdown.exe. Without
            // options, the restart uses a delay of 0.
            var expected = new[] { "shutdown.exe /r /t 60 /c Updates", "shutdown.exe /r /t 0", "wuauclt.exe /detectnow", "wuauclt.exe /reportnow", "wuauclt.exe /ShowWU" };
            // The programs finish after their acknowledgements, so the file is polled up to 100
            // times at 100 ms, that is for up to 10 seconds, until every expected line is there.
            for (var i = 0; i < 100 && !(File.Exists(StubsLog) && expected.All(File.ReadAllLines(StubsLog).Contains)); i++)
                Thread.Sleep(100);

            // Checking a subset allows extra lines in the file and ignores their order.
            Assert.Subset(File.ReadAllLines(StubsLog).ToHashSet(), expected.ToHashSet());
        }
    }
}
