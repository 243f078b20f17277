using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// A named value sent to the instrument.
    /// </summary>
    public class DataValue
    {
        public DataValue()
        {
        }

        public DataValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        [XmlAttribute] public string Name { get; set; } = "";
        [XmlAttribute] public string Value { get; set; } = "";

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>
    /// What an offline command or a run sends to the instrument.
    /// </summary>
    public class CommandParameters
    {
        private IDictionary<string, DataValue> m_MethodParameters = new Dictionary<string, DataValue>();
        private IDictionary<string, DataValue> m_SampleParameters = new Dictionary<string, DataValue>();

        public string MethodName { get; set; } = "";
        public string MethodScript { get; set; } = "";
        public string[] Vials = new string[0];
        public bool IsGetResult { get; set; }
        public int Repetition { get; set; } = 1;

        public IDictionary<string, DataValue> GetMethodParameters() { return m_MethodParameters; }
        public IDictionary<string, DataValue> GetSampleParameters() { return m_SampleParameters; }
        public void SetMethodParameters(IDictionary<string, DataValue> parameters) { m_MethodParameters = parameters; }
        public void SetSampleParameters(IDictionary<string, DataValue> parameters) { m_SampleParameters = parameters; }
    }

    /// <summary>
    /// The parameters of a custom method when no instrument server is reached directly.
    /// </summary>
    public class CustomMethodParameters
    {
        private readonly IDictionary<string, TriPlusIIParameterDefinition> m_Parameters = new Dictionary<string, TriPlusIIParameterDefinition>();

        public IDictionary<string, TriPlusIIParameterDefinition> GetMethodParameters()
        {
            return m_Parameters;
        }
    }

    /// <summary>
    /// The result of one sample of a run, such as a barcode read.
    /// </summary>
    public class SampleResultInfo
    {
        public string Vial { get; set; } = "";
        public string Data { get; set; }
    }
}
