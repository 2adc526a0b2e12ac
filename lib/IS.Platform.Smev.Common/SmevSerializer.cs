using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace IS.Platform.Smev.Common
{
    public static class SmevSerializer
    {
        /// <summary>
        /// The object as XML text (XmlSerializer for its runtime type), without the XML declaration
        /// and the xsi/xsd namespaces, on one line.
        /// </summary>
        public static string Serialize(object o)
        {
            var serializer = new XmlSerializer(o.GetType());
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);

            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, o, namespaces);
                }
                return text.ToString();
            }
        }
    }
}
