/*
 * Carries a log file's text and path, and the day it was read for.
 */
using System;
using System.Runtime.Serialization;

namespace Check.R.Shared
{
    [DataContract]
    public class LogArgs
    {
        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Text { get; set; }
    }
}
