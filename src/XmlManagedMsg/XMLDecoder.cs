using System.IO;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    public static class XMLDecoder
    {
        /// <summary>
        /// Deserializes the XML into an object of the template's type
        /// </summary>
        public static object ReadXml(string xml, object template)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return new XmlSerializer(template.GetType()).Deserialize(reader);
            }
        }
    }
}
