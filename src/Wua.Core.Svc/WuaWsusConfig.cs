using System.Runtime.Serialization;

namespace Wua.Core.Svc
{
    /// <summary>
    /// The WSUS server a machine reports to, and its target group there.
    /// </summary>
    [DataContract]
    public class WuaWsusConfig
    {
        [DataMember]
        public string Server { get; set; }

        /// <summary>
        /// The server itself when empty.
        /// </summary>
        [DataMember]
        public string StatusServer { get; set; }

        [DataMember]
        public string TargetGroup { get; set; }
    }
}
