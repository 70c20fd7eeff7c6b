/*
 * Serializes any object into an XML element, using a DataContractSerializer for the object's
 * runtime type, and returns the root of a new document.
 */
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace Check.R.Shared.Utils
{
    public static class DataContractExtensions
    {
        public static XElement ToXElementUsingDcs(this object obj)
        {
            var document = new XDocument();

            using (var writer = document.CreateWriter())
                new DataContractSerializer(obj.GetType()).WriteObject(writer, obj);

            return document.Root;
        }
    }
}
