using System;
using System.IO;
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

        public string Serialize()
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(GetType()).Serialize(writer, this);
                return writer.ToString();
            }
        }

        public virtual object Clone()
        {
            return Deserialize(GetType(), Serialize());
        }
    }
}
