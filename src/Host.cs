/*
 * Builds and runs the WCF host around one shared Service instance over a NetTcpBinding. Open
 * creates the host at a base address that Assistant derives from the WUA agent port. It ensures
 * the error-handling, metadata and debug behaviors are present, adds one IService endpoint and
 * then opens the host. Close shuts the host down. Endpoints and BaseAddresses stay null until Open
 * has run.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Description;
using Check.R.Agent.Shared;
using NLog;
using Wua.Core.Svc.Contract;

namespace Check.R.UpdateAgent
{
    internal class Host
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null until Open runs; Close is a no-op while it is null.
        /// </summary>
        private ServiceHost _svcHost;
        private readonly NetTcpBinding _binding = new NetTcpBinding();

        public ServiceEndpointCollection Endpoints => _svcHost?.Description?.Endpoints;

        public ReadOnlyCollection<Uri> BaseAddresses => _svcHost?.BaseAddresses;

        public void Open()
        {
            // MaxValue keeps idle sessions, such as long-lived callback channels, from being
            // dropped by the service side.
            _binding.ReceiveTimeout = TimeSpan.MaxValue;
            // Passing an instance instead of a type makes the host reuse that one object for every
            // call, which WCF allows only because Service is marked InstanceContextMode.Single.
            _svcHost = new ServiceHost(new Service(), Assistant.GetOwnNetTcpBaseLocalhost(Assistant.GetAgentPort(AgentType.WUA), ""));

            // Each find-or-add block reuses a behavior already present in the description, so none
            // is added twice; this custom ServiceBehavior is the one that installs
            // GlobalErrorHandler.
            var serviceBehavior = _svcHost.Description.Behaviors.Find<ServiceBehavior>();

            if (serviceBehavior == null)
            {
                serviceBehavior = new ServiceBehavior();
                _svcHost.Description.Behaviors.Add(serviceBehavior);
            }

            var serviceMetadataBehavior = _svcHost.Description.Behaviors.Find<ServiceMetadataBehavior>();

            if (serviceMetadataBehavior == null)
            {
                serviceMetadataBehavior = new ServiceMetadataBehavior();
                _svcHost.Description.Behaviors.Add(serviceMetadataBehavior);
            }

            var serviceDebugBehavior = _svcHost.Description.Behaviors.Find<ServiceDebugBehavior>();

            if (serviceDebugBehavior == null)
            {
                serviceDebugBehavior = new ServiceDebugBehavior();
                _svcHost.Description.Behaviors.Add(serviceDebugBehavior);
            }

            // These are set after the find-or-add steps, so they apply whether each behavior was
            // found or newly added.
            serviceMetadataBehavior.HttpGetEnabled = false;
            serviceDebugBehavior.IncludeExceptionDetailInFaults = false;

            // The empty address places the endpoint at the base address itself, and the serializer
            // behavior is attached before Open so it takes effect.
            KnownTypesSerializerBehavior.AddTo(_svcHost.AddServiceEndpoint(typeof(IService), _binding, string.Empty));

            try
            {
                _svcHost.Open();
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex);
                // Abort releases a half-opened host, and the rethrow lets the caller see the
                // failure.
                _svcHost.Abort();
                throw;
            }
        }

        public void Close()
        {
            if (_svcHost == null) return;

            try
            {
                _svcHost.Close();
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex);
                // The host is aborted if a graceful close fails, and the exception still
                // propagates.
                _svcHost.Abort();
                throw;
            }
        }
    }
}
