/*
 * One history record as sent to clients, with the WUA operation and result codes turned into their
 * enum names as text.
 */
using System;
using System.Runtime.Serialization;

namespace Wua.Core.Svc
{
    [DataContract]
    public class WuaUpdateHistoryEntry
    {
        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string Result { get; set; }
    }
}
