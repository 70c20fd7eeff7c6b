// Stand-in for WMI (System.Management, which throws NotImplementedException under Mono): answers
// only Win32_ComputerSystemProduct, whose UUID is this machine's /etc/machine-id as a UUID.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementBaseObject[] Get()
        {
            if (!Regex.IsMatch(_queryString, @"\bFROM\s+Win32_ComputerSystemProduct\s*$", RegexOptions.IgnoreCase))
                throw new NotSupportedException($"Unsupported query: {_queryString}");

            var uuid = Guid.ParseExact(File.ReadAllText("/etc/machine-id").Trim(), "N").ToString().ToUpperInvariant();

            return new[] { new ManagementBaseObject(new Dictionary<string, object> { ["UUID"] = uuid }) };
        }
    }
}
