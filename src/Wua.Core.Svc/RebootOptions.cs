using System.Runtime.Serialization;

namespace Wua.Core.Svc
{
    [DataContract]
    public class RebootOptions
    {
        /// <summary>
        /// Seconds before the restart.
        /// </summary>
        [DataMember]
        public int Delay { get; set; }

        /// <summary>
        /// Shown to the machine's users; none when empty.
        /// </summary>
        [DataMember]
        public string Message { get; set; }
    }
}
