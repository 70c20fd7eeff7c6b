using System.Runtime.Serialization;

namespace Wua.Core.Svc
{
    [DataContract]
    public class WuaOptions
    {
        /// <summary>
        /// A WUA search criteria; "IsInstalled=0" when absent.
        /// </summary>
        [DataMember]
        public string Criteria { get; set; }
    }
}
