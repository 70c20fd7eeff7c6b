using System.Runtime.Serialization;

namespace Wua.Core.Svc
{
    [DataContract]
    public class WuaAgentInfo
    {
        /// <summary>
        /// The least WUA version wanted, e.g. "7.6.7600.320".
        /// </summary>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// The WUA installer that brings the machine up to Version.
        /// </summary>
        [DataMember]
        public string InstallerPath { get; set; }
    }
}
