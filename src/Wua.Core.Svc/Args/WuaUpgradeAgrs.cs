/*
 * The data contract the engine publishes during a WUA upgrade, with the machine's version beside
 * the version that was asked for.
 */
using System;
using System.Runtime.Serialization;
using Wua.Core.Svc.Contract;

namespace Wua.Core.Svc.Args
{
    /// <summary>
    /// Progress of a WUA upgrade check.
    /// </summary>
    [DataContract]
    public class WuaUpgradeAgrs
    {
        [DataMember]
        public Guid ClientId { get; set; }

        [DataMember]
        public Cmd Cmd { get; set; }

        [DataMember]
        public WuaState State { get; set; }

        /// <summary>
        /// Read again after a successful install; otherwise it is the version found before
        /// installing.
        /// </summary>
        [DataMember]
        public string CurrentVersion { get; set; }

        [DataMember]
        public string RequiredVersion { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
