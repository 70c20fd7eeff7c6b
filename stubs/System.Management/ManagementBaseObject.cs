// Stand-in for WMI (System.Management): one object of a query's answer, by property name.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        public ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}
