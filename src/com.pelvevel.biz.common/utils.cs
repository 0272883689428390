/*
 * Serializes any object with XmlSerializer into indented XML text.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace com.pelvevel.biz.common
{
    public static class utils
    {
        /// <summary>
        /// Serializes a message to its XML form, declared as UTF-8
        /// </summary>
        public static string EncodeWrapper(object message)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte order mark, so the returned string starts at
                // the XML declaration.
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    new XmlSerializer(message.GetType()).Serialize(writer, message);
                }
                // The writer is disposed above first, so all output is flushed into the stream
                // before it is read.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
