/*
 * Turns message objects into XML text and back with XmlSerializer. Serialize uses the object's
 * runtime type, so the root element is its class name, and Deserialize<T> needs T to match that
 * root.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// XML messages: the root element is the class name, with no declaration and no namespaces.
    /// </summary>
    public static class MessageSerializer
    {
        public static string Serialize(object message)
        {
            var namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
            // xsi and xsd declarations.
            namespaces.Add(string.Empty, string.Empty);
            using (var writer = new StringWriter())
            {
                // The inner using disposes and flushes the XmlWriter before the StringWriter is
                // read, so the returned text is complete.
                using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    new XmlSerializer(message.GetType()).Serialize(xmlWriter, message, namespaces);
                }
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string message)
        {
            using (var reader = new StringReader(message))
            {
                // XmlSerializer throws InvalidOperationException when the text does not match T.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
