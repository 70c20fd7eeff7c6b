/*
 * Service behavior that attaches one shared GlobalErrorHandler to every channel dispatcher when
 * WCF builds the host's runtime. The other two hooks do nothing.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Check.R.UpdateAgent
{
    public class ServiceBehavior : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
          Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// WCF calls this during host Open, after the channel dispatchers exist. The cast holds
        /// because a ServiceHostBase's dispatchers are ChannelDispatcher instances.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            var globalErrorHandler = new GlobalErrorHandler();

            foreach (var channelDispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                var channelDispatcher = (ChannelDispatcher)channelDispatcherBase;

                channelDispatcher.ErrorHandlers.Add(globalErrorHandler);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
