using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// A method: its working mode, the values its pages edit (defined in the settings file), the
    /// parameters of a custom script, the modules it uses and its audit trail. Method files and
    /// templates are its XML. Configuration, AppEnvironment and IsConnected are not saved.
    /// </summary>
    [XmlRoot("TriPlusIIMethodData")]
    public class TriPlusIIMethodData : ValueObjectBase
    {
        public eWorkingMode WorkingMode { get; set; } = eWorkingMode.Undefined;
        public string MethodScriptName { get; set; } = "";
        public string MethodScript { get; set; } = "";
        public string MethodDescription { get; set; } = "";
        public byte[] MethodEditorData { get; set; }
        [XmlArrayItem("Value")]
        public List<DataValue> Values { get; set; } = new List<DataValue>();
        [XmlArrayItem("Parameter")]
        public List<TriPlusIIParameterDefinition> MethodParameterValues { get; set; } = new List<TriPlusIIParameterDefinition>();
        public TriPlusIIInstObjectData MethodObjects { get; set; } = new TriPlusIIInstObjectData();
        public TriPlusIIInstrumentData InstrumentObjects { get; set; } = new TriPlusIIInstrumentData();
        public AuditTrailData AuditTrailData { get; set; } = new AuditTrailData();

        [XmlIgnore] public TriPlusIIConfigurationData Configuration { get; set; }
        [XmlIgnore] public AppEnvironment AppEnvironment { get; set; }
        [XmlIgnore] public bool IsConnected { get; set; }

        public string InjectionMode
        {
            get { return GetValue("InjectionMode"); }
        }

        public eInjectionType InjectorType
        {
            get { return (eInjectionType)Enum.Parse(typeof(eInjectionType), GetValue("InjectionType")); }
        }

        public InjectorData FirstInjectorData
        {
            get { return new InjectorData(this); }
        }

        /// <summary>
        /// The stored value, else the default of its definition, else an empty string.
        /// </summary>
        public string GetValue(string name)
        {
            DataValue value = Values.Find(v => v.Name == name);
            if (value != null)
            {
                return value.Value;
            }
            TriPlusIIParameterDefinition definition = MethodSettings.FindDefinition(name);
            return definition != null ? definition.DefaultValue : "";
        }

        public void SetValue(string name, string value)
        {
            DataValue stored = Values.Find(v => v.Name == name);
            if (stored == null)
            {
                Values.Add(new DataValue(name, value));
            }
            else
            {
                stored.Value = value;
            }
        }

        /// <summary>
        /// The pages of the working mode, as the UI definition lists them.
        /// </summary>
        public List<string> GetPageIDs()
        {
            List<string> pages = new List<string>();
            ItemValue mode = DataDefinitionUtility.GetItem(DataDefinitionUtility.MethodUIDef, WorkingMode.ToString());
            if (mode != null && mode.Children != null)
            {
                pages = mode.Children.Items.ConvertAll(item => item.ID);
            }
            return pages;
        }

        /// <summary>
        /// Every value of the method with its definition: the custom parameters, or the values
        /// of the mode's pages and the other values it holds (such as those of its dialogs), then
        /// the modules it uses.
        /// </summary>
        public List<TriPlusIIParameterDefinition> GetDescribedValues()
        {
            List<TriPlusIIParameterDefinition> values = new List<TriPlusIIParameterDefinition>();
            if (IsCustomMethod())
            {
                values.AddRange(MethodParameterValues);
            }
            else
            {
                foreach (string page in GetPageIDs())
                {
                    foreach (TriPlusIIParameterDefinition definition in MethodSettings.GetPageDefinitions(page))
                    {
                        definition.Value = GetValue(definition.Name);
                        values.Add(definition);
                    }
                }
                foreach (DataValue stored in Values)
                {
                    TriPlusIIParameterDefinition definition = MethodSettings.FindDefinition(stored.Name);
                    if (definition != null && !values.Exists(v => v.Name == stored.Name))
                    {
                        definition = (TriPlusIIParameterDefinition)definition.Clone();
                        definition.Value = stored.Value;
                        values.Add(definition);
                    }
                }
            }
            values.Add(new TriPlusIIParameterDefinition { Name = "Syringe_Module", Caption = ResourceUtility.GetString("Module_Syringe"), Value = MethodObjects.Syringe_Module.ID });
            values.Add(new TriPlusIIParameterDefinition { Name = "PrimaryCooledTray_Module", Caption = ResourceUtility.GetString("Module_PrimaryCooledTray"), Value = MethodObjects.PrimaryCooledTray_Module.ID });
            values.Add(new TriPlusIIParameterDefinition { Name = "SecondaryCooledTray_Module", Caption = ResourceUtility.GetString("Module_SecondaryCooledTray"), Value = MethodObjects.SecondaryCooledTray_Module.ID });
            return values;
        }

        public override object Clone()
        {
            TriPlusIIMethodData copy = (TriPlusIIMethodData)base.Clone();
            copy.Configuration = Configuration;
            copy.AppEnvironment = AppEnvironment;
            copy.IsConnected = IsConnected;
            return copy;
        }

        /// <summary>
        /// The instrument script of the mode: the custom script's own name, the mode's name for
        /// the sampling modes, and none otherwise.
        /// </summary>
        public string GetScripName()
        {
            switch (WorkingMode)
            {
                case eWorkingMode.Custom:
                    return MethodScriptName;
                case eWorkingMode.None:
                case eWorkingMode.Undefined:
                case eWorkingMode.Offline:
                    return "";
                default:
                    return WorkingMode.ToString();
            }
        }

        public bool IsCustomMethod() { return WorkingMode == eWorkingMode.Custom; }
        public bool IsSPME() { return WorkingMode == eWorkingMode.Fiber; }
        public bool IsSPMEArrow() { return WorkingMode == eWorkingMode.SPMEarrow; }
        public bool IsHS() { return WorkingMode == eWorkingMode.Headspace; }
        public bool IsLC() { return WorkingMode == eWorkingMode.LC; }

        /// <summary>
        /// The named values that the method's script takes.
        /// </summary>
        public IDictionary<string, DataValue> GetMethodParameters()
        {
            Dictionary<string, DataValue> parameters = new Dictionary<string, DataValue>();
            foreach (TriPlusIIParameterDefinition value in GetDescribedValues())
            {
                parameters[value.Name] = new DataValue(value.Name, value.Value);
            }
            return parameters;
        }

        /// <summary>
        /// The values that an offline command takes: the section iniKeyName of the settings file
        /// (the shipped one when iniFileName is null) names, for each parameter, the value it gets.
        /// </summary>
        public IDictionary<string, DataValue> GetMethodParameters(string iniKeyName, string iniFileName)
        {
            Dictionary<string, DataValue> parameters = new Dictionary<string, DataValue>();
            foreach (KeyValuePair<string, string> line in MethodSettings.GetSection(iniKeyName, iniFileName))
            {
                parameters[line.Key] = new DataValue(line.Key, GetValue(line.Value));
            }
            return parameters;
        }

        /// <summary>
        /// Takes the parameters of a custom script. Each keeps the value it has in the editor data
        /// packet ("name=value" lines) or in the method, else gets its default.
        /// </summary>
        public void SetParameters(IDictionary<string, TriPlusIIParameterDefinition> parameters)
        {
            Dictionary<string, string> packet = new Dictionary<string, string>();
            if (MethodEditorData != null)
            {
                foreach (string line in Encoding.UTF8.GetString(MethodEditorData).Split('\n'))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        packet[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            List<TriPlusIIParameterDefinition> values = new List<TriPlusIIParameterDefinition>();
            foreach (TriPlusIIParameterDefinition definition in parameters.Values)
            {
                TriPlusIIParameterDefinition value = (TriPlusIIParameterDefinition)definition.Clone();
                TriPlusIIParameterDefinition old = MethodParameterValues.Find(p => p.Name == value.Name);
                string packetValue;
                if (packet.TryGetValue(value.Name, out packetValue))
                {
                    value.Value = packetValue;
                }
                else
                {
                    value.Value = old != null ? old.Value : value.DefaultValue;
                }
                values.Add(value);
            }
            MethodParameterValues = values;
        }

        /// <summary>
        /// The values that differ from another method, as audit entries.
        /// </summary>
        public List<AuditDataInfo> GetChanges(TriPlusIIMethodData before, IDictionary<string, TriPlusIIParameterDefinition> definitions)
        {
            List<AuditDataInfo> changes = new List<AuditDataInfo>();
            if (before == null)
            {
                return changes;
            }
            if (before.WorkingMode != WorkingMode)
            {
                changes.Add(new AuditDataInfo { Parameter = ResourceUtility.GetString("Audit_WorkingMode"), OldValue = before.WorkingMode.ToString(), NewValue = WorkingMode.ToString() });
            }
            List<TriPlusIIParameterDefinition> oldValues = before.GetDescribedValues();
            foreach (TriPlusIIParameterDefinition value in GetDescribedValues())
            {
                TriPlusIIParameterDefinition old = oldValues.Find(v => v.Name == value.Name);
                string oldValue = old != null ? old.Value : "";
                if (oldValue != value.Value)
                {
                    TriPlusIIParameterDefinition definition;
                    string caption = definitions != null && definitions.TryGetValue(value.Name, out definition) && !string.IsNullOrEmpty(definition.Caption) ? definition.Caption : value.Caption;
                    changes.Add(new AuditDataInfo { Parameter = string.IsNullOrEmpty(caption) ? value.Name : caption, OldValue = oldValue, NewValue = value.Value });
                }
            }
            return changes;
        }

        /// <summary>
        /// Adds an audit entry, with the trail's user and comment, for each value changed since
        /// the method before.
        /// </summary>
        public void AddTrailData(TriPlusIIMethodData before, IDictionary<string, TriPlusIIParameterDefinition> definitions)
        {
            foreach (AuditDataInfo change in GetChanges(before, definitions))
            {
                change.Time = DateTime.Now;
                change.User = AuditTrailData.UserName;
                change.Comment = AuditTrailData.Comment;
                AuditTrailData.DataList.Add(change);
            }
        }

        /// <summary>
        /// Lists the values changed since the saved method and returns their count.
        /// </summary>
        public int GetAuditTotLines(TriPlusIIMethodData saved, IDictionary<string, TriPlusIIParameterDefinition> definitions, ref List<AuditDataInfo> list)
        {
            list = GetChanges(saved, definitions);
            return list.Count;
        }

        /// <summary>
        /// The printable lines: mode, description, script and every value.
        /// </summary>
        public IList<string> GetMethodText()
        {
            List<string> lines = new List<string>();
            lines.Add(ResourceUtility.GetString("Audit_WorkingMode") + ": " + EnumToStringUtility.EnumToString(WorkingMode));
            if (!string.IsNullOrEmpty(MethodDescription))
            {
                lines.Add(ResourceUtility.GetString("Text_Description") + ": " + MethodDescription);
            }
            if (!string.IsNullOrEmpty(GetScripName()))
            {
                lines.Add(ResourceUtility.GetString("Text_Script") + ": " + GetScripName());
            }
            foreach (TriPlusIIParameterDefinition value in GetDescribedValues())
            {
                string caption = string.IsNullOrEmpty(value.Caption) ? value.Name : value.Caption;
                lines.Add(caption + ": " + DataValueMappingUtility.DataToString(value.Value) + (string.IsNullOrEmpty(value.Unit) ? "" : " " + value.Unit));
            }
            return lines;
        }

        /// <summary>
        /// Reads a method file. objectData, when given, replaces the modules it uses.
        /// </summary>
        public static bool LoadTemplate(string fileName, TriPlusIIInstObjectData objectData, ref TriPlusIIMethodData method)
        {
            try
            {
                TriPlusIIMethodData loaded = Deserialize(typeof(TriPlusIIMethodData), File.ReadAllText(fileName)) as TriPlusIIMethodData;
                if (loaded == null)
                {
                    return false;
                }
                if (objectData != null)
                {
                    loaded.MethodObjects = objectData;
                }
                method = loaded;
                return true;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Stores the default of every value of the mode that the method does not hold yet.
        /// </summary>
        public static void SetDefaultValue(TriPlusIIMethodData method)
        {
            if (method.IsCustomMethod())
            {
                return;
            }
            foreach (TriPlusIIParameterDefinition value in method.GetDescribedValues())
            {
                if (MethodSettings.FindDefinition(value.Name) != null && !method.Values.Exists(v => v.Name == value.Name))
                {
                    method.SetValue(value.Name, value.Value);
                }
            }
        }
    }

    /// <summary>
    /// The injection values of the first injector, stored among the method's values.
    /// </summary>
    public class InjectorData
    {
        private readonly TriPlusIIMethodData m_Method;

        public InjectorData(TriPlusIIMethodData method)
        {
            m_Method = method;
        }

        /// <summary>
        /// The volume that the method injects: a Headspace method keeps it as its headspace
        /// sample volume.
        /// </summary>
        public double SampleVolume
        {
            get { return double.Parse(m_Method.GetValue(SampleVolumeName), CultureInfo.InvariantCulture); }
            set { m_Method.SetValue(SampleVolumeName, value.ToString(CultureInfo.InvariantCulture)); }
        }

        private string SampleVolumeName
        {
            get { return m_Method.IsHS() ? "HSSampleVolume" : "SampleVolume"; }
        }

        public int InjectionSpeed
        {
            get { return (int)double.Parse(m_Method.GetValue("InjectionSpeed"), CultureInfo.InvariantCulture); }
            set { m_Method.SetValue("InjectionSpeed", value.ToString(CultureInfo.InvariantCulture)); }
        }

        public eInjectionDepthMode InjectionDepthMode
        {
            get { return (eInjectionDepthMode)Enum.Parse(typeof(eInjectionDepthMode), m_Method.GetValue("InjectionDepthMode")); }
            set { m_Method.SetValue("InjectionDepthMode", value.ToString()); }
        }
    }
}
