using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using Check.R.Agent.Shared;
using Check.R.UpdateAgent;
using Wua.Core.Svc;
using Wua.Core.Svc.Contract;
using Xunit;

namespace UpdateAgent.Tests
{
    /// <summary>
    /// Starts the agent once, as the service does, and talks to it as the console does: a client
    /// subscribed with a callback that queues the packets it receives.
    /// </summary>
    [CollectionDefinition("Agent")]
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class AgentFixture : ICollectionFixture<AgentFixture>, IServiceCallback, IDisposable
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        internal WindowsSvc Svc { get; } = new WindowsSvc();

        public Guid ClientId { get; private set; }

        public IService Service { get; private set; }

        public BlockingCollection<SvcPacket> Packets { get; } = new BlockingCollection<SvcPacket>();

        public AgentFixture()
        {
            Svc.SvcStart();
            Connect();
        }

        /// <summary>
        /// A new client ID each time: the agent keeps the first channel of an ID it knows.
        /// </summary>
        public void Connect()
        {
            var factory = new DuplexChannelFactory<IService>(new InstanceContext(this), new NetTcpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max },
                new EndpointAddress(Assistant.GetOwnNetTcpBaseLocalhost(Assistant.GetAgentPort(AgentType.WUA), "")));

            KnownTypesSerializerBehavior.AddTo(factory.Endpoint);
            ClientId = Guid.NewGuid();
            Service = factory.CreateChannel();
            Service.Subscribe(ClientId);
        }

        public SvcPacket Next()
        {
            Assert.True(Packets.TryTake(out var packet, TimeSpan.FromSeconds(30)), "No packet arrived.");
            return packet;
        }

        public void OnServiceEvent(SvcPacket packet)
        {
            Packets.Add(packet);
        }

        public void Dispose()
        {
            Svc.SvcStop();
        }
    }
}
