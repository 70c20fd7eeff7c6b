/*
 * These tests share the one agent that AgentFixture starts for the "Agent" collection, so they use
 * the same host, client ID and packet queue. Each test reads its packets in the order the agent
 * sends them and must leave the client subscribed and connected for the tests after it. Together
 * they cover starting and stopping the host, the Ping, Date and unknown synchronous commands,
 * filtering by subscription, and the log and error packets.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Check.R.UpdateAgent;
using Wua.Core.Svc;
using Wua.Core.Svc.Contract;
using Xunit;

namespace UpdateAgent.Tests
{
    [Collection("Agent")]
    public class AgentTests
    {
        private readonly AgentFixture _agent;

        public AgentTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void StartOpensTheBaseAddressAndStopClosesIt()
        {
            // The host listens on exactly one base address, fixed to port 8734 on localhost.
            Assert.Equal(new Uri("net.tcp://localhost:8734/"), _agent.Svc.Host.BaseAddresses.Single());
            ((ICommunicationObject)_agent.Service).Abort();
            _agent.Svc.SvcStop();

            // Once the host is stopped, nothing listens on that address, so Connect must throw.
            // The finally block restarts the host and reconnects with a new client ID even if the
            // assertion fails, so the rest of the collection still has a working channel.
            try
            {
                Assert.ThrowsAny<Exception>(() => _agent.Connect());
            }
            finally
            {
                _agent.Svc.SvcStart();
                _agent.Connect();
            }
        }

        [Fact]
        public void PingAnswersTheSavedIdAndVersion()
        {
            var ping = _agent.Service.Ping();

            // Ping through the contract and Ping through ExecuteCmd must give the same text.
            Assert.Equal(ping, XElement.Parse(_agent.Service.ExecuteCmd(SyncCmd.Ping, null)).Value);
            // The ping text is the content of WUA.id followed by "|". The test at 270 relies on
            // the part before the first "|" being the agent's ID.
            Assert.StartsWith(File.ReadAllText(Path.Combine(AgentFixture.BaseDirectory, "WUA.id")) + "|", ping);
        }

        [Fact]
        public void DateAnswersLocalTime()
        {
            var date = (DateTime)XElement.Parse(_agent.Service.ExecuteCmd(SyncCmd.Date, null)).Element("body");

            // The window of one minute either side of DateTime.Now catches a UTC answer unless the
            // machine's offset from UTC is under a minute.
            Assert.InRange(date, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void OnlySubscribedClientsReceivePackets()
        {
            // Subscribing an ID that is already subscribed still answers with the agent's ID.
            Assert.Equal(_agent.Service.Ping().Split('|')[0], _agent.Service.Subscribe(_agent.ClientId).ToString());

            _agent.Service.Command(_agent.ClientId, Cmd.DetectNow, null);
            // The first packet after a command is its acknowledgement, carrying the command and
            // the Ok state.
            var acknowledgement = _agent.Next();
            Assert.Equal(Cmd.DetectNow, acknowledgement.Command);
            Assert.Equal(SvcState.Ok, acknowledgement.State);

            _agent.Service.Unsubscribe(_agent.ClientId);
            _agent.Service.Command(_agent.ClientId, Cmd.DetectNow, null);
            Assert.False(_agent.Packets.TryTake(out _, TimeSpan.FromSeconds(3)));
            _agent.Service.Subscribe(_agent.ClientId);
        }

        [Fact]
        public void LogSendsTheDaysLogOrAnError()
        {
            _agent.Service.ServiceCommand(_agent.ClientId, SvcCmd.Log, null);
            // With no date, the agent first sends an acknowledgement without LogArgs and then the
            // log itself. That log already holds the entry for this very Log command, which shows
            // it is today's log.
            Assert.Null(_agent.Next().LogArgs);
            Assert.Contains("Service command | Command: Log", _agent.Next().LogArgs.Text);

            // For a date that has no log, the Ok acknowledgement comes first, then an Error
            // packet.
            _agent.Service.ServiceCommand(_agent.ClientId, SvcCmd.Log, new DateTime(2000, 1, 1));
            Assert.Equal(SvcState.Ok, _agent.Next().State);
            Assert.Equal(SvcState.Error, _agent.Next().State);
        }

        [Fact]
        public void CommandErrorsReachTheClient()
        {
            // Cancel expects a Cmd as its data, so a string still gets the Ok acknowledgement but
            // is followed by an Error packet naming the command.
            _agent.Service.Command(_agent.ClientId, Cmd.Cancel, "not a command");
            Assert.Equal(SvcState.Ok, _agent.Next().State);

            var error = _agent.Next();
            Assert.Equal(SvcState.Error, error.State);
            Assert.StartsWith("Command error | Command: Cancel", error.Message);
        }

        [Fact]
        public void UnknownSyncCmdAnswersAnEmptyBody()
        {
            // This Service is built directly, not reached through the channel. The unknown value
            // 99 is echoed as a number in the cmd attribute, with an empty body.
            var result = XElement.Parse(new Service().ExecuteCmd((SyncCmd)99, null));

            Assert.Equal("<result cmd=\"99\"><body /></result>", result.ToString(SaveOptions.DisableFormatting));
        }
    }
}
