using System.IO;
using System.Xml.Serialization;

namespace com.pelvevel.biz.common
{
    public static class utils
    {
        /// <summary>
        /// Serializes a message to its XML form
        /// </summary>
        public static string EncodeWrapper(object message)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(message.GetType()).Serialize(writer, message);
                return writer.ToString();
            }
        }
    }
}
