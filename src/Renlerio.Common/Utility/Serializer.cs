/*
 * Serializes an object to XML by its runtime type, and deserializes XML from a stream as T; each
 * call builds a new XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Renlerio.Common.Utility
{
    public static class Serializer
    {
        public static void ToXml(object value, Stream stream, bool indent)
        {
            // CloseOutput false leaves the caller's stream open after the writer is disposed, so
            // the caller can rewind and read it.
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = indent, CloseOutput = false }))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
            }
        }

        public static T FromXml<T>(Stream stream)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
