// Stand-in for XmlManagedMsg, the maker's XML coding of the back end's messages, which this repo lacks.
// System.Xml.Serialization does the work; the root element is the message's class name.
using System.IO;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    public static class XMLDecoder
    {
        // Returns the message decoded from xml, as the type of message.
        public static object ReadXml(string xml, object message)
        {
            using StringReader reader = new StringReader(xml);
            return new XmlSerializer(message.GetType()).Deserialize(reader);
        }
    }

    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            using StringWriter writer = new StringWriter();
            new XmlSerializer(message.GetType()).Serialize(writer, message);
            return writer.ToString();
        }
    }
}
