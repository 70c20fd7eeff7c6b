/*
 * The callback payload that wraps one command's outcome with the IDs of the agent service and of
 * the client it is for. The two constructors decide which kind of command the packet answers, and
 * the optional args carry the details for that kind.
 */
using System;
using System.Runtime.Serialization;
using Check.R.Shared;
using Wua.Core.Svc.Args;
using Wua.Core.Svc.Contract;

namespace Wua.Core.Svc
{
    /// <summary>
    /// What the agent sends a client: the acknowledgement, result or error of one command. Only
    /// one of ServiceCommand and Command is set.
    /// </summary>
    [DataContract]
    public class SvcPacket
    {
        public SvcPacket(Guid serviceId, Guid clientId, SvcCmd cmd)
        {
            ServiceId = serviceId;
            ClientId = clientId;
            ServiceCommand = cmd;
        }

        public SvcPacket(Guid serviceId, Guid clientId, Cmd cmd)
        {
            ServiceId = serviceId;
            ClientId = clientId;
            Command = cmd;
        }

        [DataMember]
        public Guid ServiceId { get; set; }

        [DataMember]
        public Guid ClientId { get; set; }

        [DataMember]
        public SvcCmd? ServiceCommand { get; set; }

        [DataMember]
        public Cmd? Command { get; set; }

        /// <summary>
        /// Ok or Error for the command as a whole. It is Ok unless set, because Ok is the enum's
        /// first member.
        /// </summary>
        [DataMember]
        public SvcState State { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public WuaArgs WuaArgs { get; set; }

        [DataMember]
        public WuaUpgradeAgrs WuaUpgradeAgrs { get; set; }

        [DataMember]
        public LogArgs LogArgs { get; set; }

        public override string ToString()
        {
            // Prints whichever command is set. If neither is set, the command field is empty.
            return $"Service: {ServiceId} | Client: {ClientId} | Command: {ServiceCommand?.ToString() ?? Command?.ToString()} | State: {State} | Message: {Message}";
        }
    }
}
