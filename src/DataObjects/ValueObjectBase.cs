using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// A value object that travels as XML: method files, the instrument's module lists and the
    /// UI definition.
    /// </summary>
    [Serializable]
    public class ValueObjectBase
    {
        public static object Deserialize(Type type, string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        /// <summary>
        /// The XML, declared as UTF-8: files, streams and the instrument get it as UTF-8 bytes.
        /// </summary>
        public string Serialize()
        {
            using (StringWriter writer = new Utf8StringWriter())
            {
                new XmlSerializer(GetType()).Serialize(writer, this);
                return writer.ToString();
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

        public virtual object Clone()
        {
            return Deserialize(GetType(), Serialize());
        }
    }
}
