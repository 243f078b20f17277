using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// One audit entry: a changed value, or a command such as 'New' or 'Save As'.
    /// </summary>
    public class AuditDataInfo
    {
        [XmlAttribute] public DateTime Time { get; set; }
        [XmlAttribute] public string User { get; set; } = "";
        [XmlAttribute] public string Parameter { get; set; } = "";
        [XmlAttribute] public string OldValue { get; set; } = "";
        [XmlAttribute] public string NewValue { get; set; } = "";
        [XmlAttribute] public string Comment { get; set; } = "";
    }

    /// <summary>
    /// The audit trail saved with a method. UserName and Comment go into the entries that
    /// TriPlusIIMethodData.AddTrailData writes.
    /// </summary>
    public class AuditTrailData
    {
        [XmlElement("Entry")]
        public List<AuditDataInfo> DataList { get; set; } = new List<AuditDataInfo>();
        [XmlIgnore] public string UserName { get; set; } = "";
        [XmlIgnore] public string Comment { get; set; } = "";

        public void Add(string user, string parameter, string value, string comment)
        {
            DataList.Add(new AuditDataInfo { Time = DateTime.Now, User = user, Parameter = parameter, NewValue = value, Comment = comment });
        }
    }
}
