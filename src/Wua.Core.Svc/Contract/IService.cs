using System;
using System.ServiceModel;

namespace Wua.Core.Svc.Contract
{
    /// <summary>
    /// ServiceCommand and Command are one-way: their acknowledgement, results and errors reach the
    /// client only through IServiceCallback. The known types are what travels as object data.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceCallback), SessionMode = SessionMode.Required)]
    [ServiceKnownType(typeof(WuaWsusConfig))]
    [ServiceKnownType(typeof(RebootOptions))]
    [ServiceKnownType(typeof(WuaAgentInfo))]
    [ServiceKnownType(typeof(WuaOptions))]
    [ServiceKnownType(typeof(Cmd))]
    public interface IService
    {
        [OperationContract]
        string ExecuteCmd(SyncCmd cmd, object data);

        [OperationContract]
        string Ping();

        [OperationContract]
        WuaUpdateHistoryEntry[] GetHistory();

        [OperationContract]
        Guid Subscribe(Guid clientId);

        [OperationContract]
        void Unsubscribe(Guid clientId);

        [OperationContract(IsOneWay = true)]
        void ServiceCommand(Guid clientId, SvcCmd cmd, object data);

        [OperationContract(IsOneWay = true)]
        void Command(Guid clientId, Cmd cmd, object data);
    }
}
