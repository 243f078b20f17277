using System.Collections.Generic;
using System.Xml.Serialization;
using Brimerel.TriPlusII.Definitions;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// One module of the autosampler. Capacity is the vial count of a tray and the volume in µL of
    /// a syringe; Type tells the kind of a syringe.
    /// </summary>
    public class ModuleData : ValueObjectBase
    {
        public const string Tray = "Tray";
        public const string CooledTray = "CooledTray";
        public const string Syringe = "Syringe";
        public const string ConditioningStation = "ConditioningStation";
        public const string SPME = "SPME";
        public const string SPMEArrow = "SPMEArrow";
        public const string ITEX = "ITEX";
        public const string BarcodeReader = "BarcodeReader";

        [XmlAttribute] public string ID { get; set; } = "";
        [XmlAttribute] public string Kind { get; set; } = "";
        [XmlAttribute] public int Capacity { get; set; }
        [XmlAttribute] public eSyringeType Type { get; set; }
    }

    /// <summary>
    /// The modules the instrument reports. The same XML is the module configuration that the tray
    /// and vial dialogs read and write.
    /// </summary>
    [XmlRoot("Modules")]
    public class TriPlusIIInstrumentData : ValueObjectBase
    {
        [XmlElement("Module")]
        public List<ModuleData> Modules { get; set; } = new List<ModuleData>();

        public List<ModuleData> GetModules(string kind)
        {
            return Modules.FindAll(module => module.Kind == kind);
        }

        public bool IsHasConditioningStation() { return GetModules(ModuleData.ConditioningStation).Count > 0; }
        public bool IsHasSPME() { return GetModules(ModuleData.SPME).Count > 0; }
        public bool IsHasSPMEArrow() { return GetModules(ModuleData.SPMEArrow).Count > 0; }
        public bool IsHasITEX() { return GetModules(ModuleData.ITEX).Count > 0; }
    }

    /// <summary>
    /// The modules a method uses. A cooled tray whose ID is the "None" text is not used.
    /// </summary>
    public class TriPlusIIInstObjectData : ValueObjectBase
    {
        public ModuleData Syringe_Module { get; set; } = new ModuleData { Kind = ModuleData.Syringe };
        public ModuleData PrimaryCooledTray_Module { get; set; } = new ModuleData { Kind = ModuleData.CooledTray, ID = Utilities.ResourceUtility.GetString("General_None") };
        public ModuleData SecondaryCooledTray_Module { get; set; } = new ModuleData { Kind = ModuleData.CooledTray, ID = Utilities.ResourceUtility.GetString("General_None") };
    }
}
