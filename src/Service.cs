/*
 * Implements the WCF update-agent contract as one shared instance serving concurrent calls.
 * ExecuteCmd, Ping, GetHistory, both subscription methods and both command methods each demand the
 * REDCHECK_UPDATE role. ExecuteCmd returns synchronous answers as an XML string. Command and
 * ServiceCommand acknowledge each request, run it, and report the results or errors through the
 * caller's callback. Clients register callbacks by ID in a static concurrent map. The Handle
 * methods receive WuaArgs and WuaUpgradeAgrs through the event aggregator that is shared with the
 * WuaEngine. Send delivers a packet to the registered callback, and drops the entry whenever
 * delivery is not possible.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.ServiceModel;
using System.Xml.Linq;
using Check.R.Agent.Shared;
using Check.R.Shared;
using Check.R.Shared.Utils;
using NLog;
using Wua.Core.Svc;
using Wua.Core.Svc.Args;
using Wua.Core.Svc.Contract;
using Wua.Engine;

namespace Check.R.UpdateAgent
{
    /// <summary>
    /// One object serves all clients and calls may run in parallel, so shared state has to be
    /// thread-safe, which is why the subscriber map is concurrent.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Service : IService, IHandle<WuaArgs>, IHandle<WuaUpgradeAgrs>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once per process; this ID tags every outgoing packet and is part of the Ping reply.
        /// </summary>
        private static readonly Guid ServiceId = Assistant.GetOrCreateAgentGuid(AgentType.WUA);
        private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public sealed class Subscriber
        {
            public Subscriber(IServiceCallback callback)
            {
                Callback = callback;
            }

            public IServiceCallback Callback { get; }
        }

        /// <summary>
        /// Static and keyed by client ID, holding one callback per ID. The first subscription for
        /// an ID is kept until it is removed.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, Subscriber> Subscribers =
            new ConcurrentDictionary<Guid, Subscriber>();

        private readonly WuaEngine _wuaEngine;

        /// <summary>
        /// The service registers on the aggregator before the engine receives it.
        /// </summary>
        public Service()
        {
            var eventAggregator = new EventAggregator();

            eventAggregator.Subscribe(this);

            _wuaEngine = new WuaEngine(eventAggregator);
        }

        /// <summary>
        /// Wraps the args in a packet tagged with this agent's ID and the args' command, then sends
        /// it to the client named in the args.
        /// </summary>
        public void Handle(WuaArgs args)
        {
            var svcPacket = new SvcPacket(ServiceId, args.ClientId, args.Cmd)
            {
                WuaArgs = args
            };

            Send(args.ClientId, svcPacket);
        }

        public void Handle(WuaUpgradeAgrs args)
        {
            var svcPacket = new SvcPacket(ServiceId, args.ClientId, args.Cmd)
            {
                WuaUpgradeAgrs = args
            };

            Send(args.ClientId, svcPacket);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "REDCHECK_UPDATE")]
        public string ExecuteCmd(SyncCmd cmd, object data)
        {
            var result = new XElement("result", new XAttribute("cmd", cmd));

            switch (cmd)
            {
                case SyncCmd.Ping:
                    result.Add(new XElement("body", string.Join("|", ServiceId, Version)));
                    break;

                case SyncCmd.Uuid:
                    result.Add(new XElement("body", WuaUtils.GetMachineUuid()));
                    break;

                case SyncCmd.Date:
                    // Local time, written by LINQ to XML in xs:dateTime format.
                    result.Add(new XElement("body", DateTime.Now));
                    break;

                case SyncCmd.NetworkParameters:
                    result.Add(new XElement("body", WuaUtils.GetNetworkParameters()));
                    break;

                case SyncCmd.WuaVersion:
                    result.Add(new XElement("body", WuaVersion.GetWuaVersion()));
                    break;

                case SyncCmd.MachineSettings:

                    // Data that is not a WuaWsusConfig reaches the call as null, and a null result
                    // leaves the body empty.
                    var machineSettings = WuaUtils.GetMachineSettings(data as WuaWsusConfig);
                    result.Add(new XElement("body", machineSettings?.ToXElementUsingDcs()));
                    break;

                case SyncCmd.SetUpMachineToWsus:

                    WuaUtils.SetUpMachineToWsus(data as WuaWsusConfig, true);
                    // An empty body only signals that the setup call returned.
                    result.Add(new XElement("body"));
                    break;

                default:
                    result.Add(new XElement("body"));
                    break;
            }

            return result.ToString();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "REDCHECK_UPDATE")]
        public string Ping()
        {
            return string.Join("|", ServiceId, Version);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "REDCHECK_UPDATE")]
        public WuaUpdateHistoryEntry[] GetHistory()
        {
            return _wuaEngine.QueryHistory();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "REDCHECK_UPDATE")]
        public Guid Subscribe(Guid clientId)
        {
            // Works only inside a WCF call, because the callback comes from the caller's duplex
            // channel.
            var callback = OperationContext.Current.GetCallbackChannel<IServiceCallback>();

            // TryAdd keeps the first channel for an ID, so a repeat Subscribe with a new channel
            // leaves the old one registered and only logs.
            if (Subscribers.TryAdd(clientId, new Subscriber(callback)))
            {
                var communicationObject = (ICommunicationObject)callback;

                // These handlers only log; the entry itself is removed by Send or Unsubscribe.
                communicationObject.Closed += CallbackChannelClosed;
                communicationObject.Faulted += CallbackChannelFaulted;

                var subscribed = $"Client subscribed | Client ID: {clientId}";

                Logger.Info(subscribed);
                Console.WriteLine(subscribed);
            }
            else
            {
                var alreadySubscribed = $"Client is already subscribed | Client ID: {clientId}";

                Logger.Info(alreadySubscribed);
                Console.WriteLine(alreadySubscribed);
            }

            // The agent ID is returned whether or not the client was newly added.
            return ServiceId;
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "REDCHECK_UPDATE")]
        public void Unsubscribe(Guid clientId)
        {
            // Detaching the handlers stops the removed channel from calling back into this
            // service.
            if (Subscribers.TryRemove(clientId, out var subscriber))
            {
                if (subscriber?.Callback != null)
                {
                    var communicationObject = (ICommunicationObject)subscriber.Callback;

                    communicationObject.Closed -= CallbackChannelClosed;
                    communicationObject.Faulted -= CallbackChannelFaulted;

                    var unsubscribed = $"Client unsubscribed | Client ID: {clientId}";

                    Logger.Info(unsubscribed);
                    Console.WriteLine(unsubscribed);
                }
            }
            else
            {
                var alreadyUnsubscribed = $"Client is already unsubscribed | Client ID: {clientId}";

                Logger.Info(alreadyUnsubscribed);
                Console.WriteLine(alreadyUnsubscribed);
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "REDCHECK_UPDATE")]
        public void ServiceCommand(Guid clientId, SvcCmd cmd, object data)
        {
            Logger.Info($"Service command | Command: {cmd} | Client: {clientId}");

            try
            {
                // A bare acknowledgement packet for the command is sent before any work runs.
                Send(clientId, new SvcPacket(ServiceId, clientId, cmd));

                switch (cmd)
                {
                    case SvcCmd.Restart:

                        // Data that is not RebootOptions is passed on as null.
                        WuaUtils.Restart(data as RebootOptions);

                        break;

                    case SvcCmd.Log:

                        var svcLogPacket = new SvcPacket(ServiceId, clientId, cmd)
                        {
                            LogArgs = LogHelper.GetLogFromFileTarget(null, data as DateTime?)
                        };

                        Send(clientId, svcLogPacket);

                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported back to the same client as an Error-state packet
                // carrying the exception message.
                Logger.Error(ex);
                var errorSvcPacket = new SvcPacket(ServiceId, clientId, cmd)
                {
                    State = SvcState.Error,
                    Message = $"Service command error | Command: {cmd} | Error: {ex.Message}"
                };

                Send(clientId, errorSvcPacket);
            }
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "REDCHECK_UPDATE")]
        public void Command(Guid clientId, Cmd cmd, object data)
        {
            Logger.Info($"Command | Command: {cmd} | Client: {clientId}");

            try
            {
                // Same pattern as ServiceCommand: acknowledge first, then dispatch.
                Send(clientId, new SvcPacket(ServiceId, clientId, cmd));

                switch (cmd)
                {
                    case Cmd.WuaUpgradeCheck:

                        _wuaEngine.UpgradeWua(clientId, data as WuaAgentInfo);
                        break;

                    case Cmd.SearchDownloadInstall:

                        _wuaEngine.SearchDownloadInstall(clientId, data as WuaOptions);
                        break;

                    case Cmd.DetectNow:

                        WuaUtils.DetectNow();
                        break;

                    case Cmd.ReportNow:

                        WuaUtils.ReportNow();
                        break;

                    case Cmd.ShowWu:

                        WuaUtils.ShowWu();
                        break;

                    case Cmd.Cancel:

                        // The data must be a boxed Cmd naming the operation to cancel. Null or
                        // another type throws, and the catch turns that into an error packet.
                        _wuaEngine.Cancel((Cmd)data);
                        break;

                    // Commands without a case are only acknowledged.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                var errorSvcPacket = new SvcPacket(ServiceId, clientId, cmd)
                {
                    State = SvcState.Error,
                    Message = $"Command error | Command: {cmd} | Error: {ex.Message}"
                };

                Send(clientId, errorSvcPacket);
            }
        }

        /// <summary>
        /// Delivers only when the client's channel is Opened and the callback call succeeds. An
        /// unknown ID, a channel that is not open, or a thrown call all fall through to the
        /// warning. The entry and its handlers are then dropped, so the client has to subscribe
        /// again.
        /// </summary>
        private void Send(Guid clientId, SvcPacket svcPacket)
        {
            Console.WriteLine($"\n\nCallback message to {clientId}:");
            Console.WriteLine("\n-");
            Console.WriteLine($"\n{svcPacket}\n");
            Console.WriteLine("-\n");

            // The subscriber stays null when the ID is unknown.
            Subscribers.TryGetValue(clientId, out var subscriber);

            ICommunicationObject communicationObject = null;

            if (subscriber?.Callback != null)
            {
                communicationObject = (ICommunicationObject)subscriber.Callback;

                if (communicationObject.State == CommunicationState.Opened)
                {
                    try
                    {
                        Console.WriteLine("Sending callback to {0} at {1}.", clientId,
                            DateTime.Now.ToString("HH.mm.ss.ffffff"));
                        subscriber.Callback.OnServiceEvent(svcPacket);
                        Console.WriteLine("Sent at {0}.", DateTime.Now.ToString("HH.mm.ss.ffffff"));
                        return;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occured while sending callback to {0}. {1}", clientId, ex.Message);
                        Logger.Error(ex, "An error occured while sending callback.");
                    }
                }
            }

            Console.WriteLine("Subscriber is missing. Try to re-subscribe.");
            Logger.Warn("Subscriber is missing. Try to re-subscribe.");

            // Removes the entry only while it still holds the subscriber read above, so a channel
            // that subscribed meanwhile under this ID stays. A no-op for clients that never subscribed.
            ((ICollection<KeyValuePair<Guid, Subscriber>>)Subscribers).Remove(
                new KeyValuePair<Guid, Subscriber>(clientId, subscriber));

            // Handlers are detached only when a channel was actually found.
            if (communicationObject != null)
            {
                communicationObject.Faulted -= CallbackChannelFaulted;
                communicationObject.Closed -= CallbackChannelClosed;
            }
        }

        /// <summary>
        /// Only logs; the faulted subscriber stays in the map until a send to it fails or it
        /// unsubscribes.
        /// </summary>
        private void CallbackChannelFaulted(object sender, EventArgs e)
        {
            Console.WriteLine("Callback channel is in faulted state.");
            Logger.Info("Callback channel is in faulted state.");
        }

        private void CallbackChannelClosed(object sender, EventArgs e)
        {
            Console.WriteLine("Callback channel is in closed state.");
            Logger.Info("Callback channel is in closed state.");
        }
    }
}
