using System;
using System.Runtime.Serialization;
using Wua.Core.Svc.Contract;

namespace Wua.Core.Svc.Args
{
    /// <summary>
    /// Progress of a search-download-install run.
    /// </summary>
    [DataContract]
    public class WuaArgs
    {
        [DataMember]
        public Guid ClientId { get; set; }

        [DataMember]
        public Cmd Cmd { get; set; }

        [DataMember]
        public WuaState State { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// The titles of the installed updates, set on Completed.
        /// </summary>
        [DataMember]
        public string[] Updates { get; set; }

        [DataMember]
        public bool RebootRequired { get; set; }
    }
}
