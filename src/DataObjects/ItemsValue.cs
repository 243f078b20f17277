using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// A list of items of the UI definition.
    /// </summary>
    [XmlRoot("Items")]
    public class ItemsValue : ValueObjectBase
    {
        [XmlElement("Item")]
        public List<ItemValue> Items { get; set; } = new List<ItemValue>();
    }

    /// <summary>
    /// A working mode, or a page: its ID, the resource key of its name, and the control type
    /// that shows it.
    /// </summary>
    public class ItemValue
    {
        [XmlAttribute] public string ID { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string AssemblyName { get; set; }
        [XmlAttribute] public string Type { get; set; }
        public ItemsValue Children { get; set; }
    }
}
