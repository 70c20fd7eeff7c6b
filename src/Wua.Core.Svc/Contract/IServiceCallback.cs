/*
 * The one-way call the agent uses to push packets back to clients.
 */
using System.ServiceModel;

namespace Wua.Core.Svc.Contract
{
    public interface IServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnServiceEvent(SvcPacket packet);
    }
}
