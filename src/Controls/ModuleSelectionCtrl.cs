/*
 * Shows one drop-down per module slot, filled from the modules the instrument reports plus the
 * method's own module IDs. SetData keeps the reported instrument data in m_Instrument. GetData,
 * NewTray and the selection handler later use it to copy type and capacity and to judge whether a
 * module is installed. GetData writes a new module only for a slot whose selected ID differs from
 * the method's, so unchanged slots keep their objects. IsModified compares only the selected IDs
 * with the saved method's. m_Shown keeps GetData and IsModified idle until SetData has filled the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Controls
{
    /// <summary>
    /// The modules a method uses (syringe, primary and secondary cooled tray), chosen among the
    /// ones the instrument reports. A module the method names that the instrument does not report
    /// stays listed and is marked, so showing and reading back a method never changes it.
    /// </summary>
    public class ModuleSelectionCtrl : MethodBaseCtrl
    {
        /// <summary>
        /// Shown in red next to a slot whose selected ID the instrument does not report.
        /// </summary>
        private const string NotInstalledText = "(not installed)";

        private Label labelSyringe;
        private ComboBox comboBoxSyringe;
        private Label labelSyringeState;
        private Label labelPrimaryTray;
        private ComboBox comboBoxPrimaryTray;
        private Label labelPrimaryTrayState;
        private Label labelSecondaryTray;
        private ComboBox comboBoxSecondaryTray;
        private Label labelSecondaryTrayState;

        private bool m_Shown = false;
        /// <summary>
        /// Empty until SetData runs; every lookup of reported modules goes through it.
        /// </summary>
        private TriPlusIIInstrumentData m_Instrument = new TriPlusIIInstrumentData();

        public ModuleSelectionCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Takes the modules the instrument reports as the choices, then selects the method's.
        /// </summary>
        public void SetData2(TriPlusIIMethodData data)
        {
            // Only forwards to SetData.
            SetData(data);
        }

        public override void SetData(TriPlusIIMethodData data)
        {
            base.SetData(data);
            if (data == null)
            {
                return;
            }
            // Missing instrument or method objects are replaced by empty ones, so every slot then
            // starts from the ID "".
            m_Instrument = data.InstrumentObjects ?? new TriPlusIIInstrumentData();
            TriPlusIIInstObjectData methodObjects = data.MethodObjects ?? new TriPlusIIInstObjectData();
            // The "none" text is a fixed first choice for the two trays only; the syringe has no
            // such choice.
            string none = ResourceUtility.GetString("General_None");

            Fill(comboBoxSyringe, labelSyringeState, new List<string>(), ModuleData.Syringe, GetID(methodObjects.Syringe_Module));
            // For example, with reported trays T1 and T2 and a method primary tray T3, the items
            // are None, T1, T2, T3, with T3 selected and marked not installed.
            Fill(comboBoxPrimaryTray, labelPrimaryTrayState, new List<string> { none }, ModuleData.CooledTray, GetID(methodObjects.PrimaryCooledTray_Module));
            Fill(comboBoxSecondaryTray, labelSecondaryTrayState, new List<string> { none }, ModuleData.CooledTray, GetID(methodObjects.SecondaryCooledTray_Module));
            m_Shown = true;
        }

        public override void GetData(ref TriPlusIIMethodData data)
        {
            if (!m_Shown || data == null)
            {
                return;
            }
            // A method without module objects gets them here, so the writes below always have a
            // target.
            if (data.MethodObjects == null)
            {
                data.MethodObjects = new TriPlusIIInstObjectData();
            }
            TriPlusIIInstObjectData methodObjects = data.MethodObjects;

            string syringeID = GetSelectedID(comboBoxSyringe);
            // GetID makes a null module and an empty ID compare equal. An unchanged selection
            // leaves the module object untouched, along with its type and capacity.
            if (syringeID != GetID(methodObjects.Syringe_Module))
            {
                ModuleData syringe = new ModuleData { ID = syringeID, Kind = ModuleData.Syringe };
                // Type and capacity come from the reported module with the same ID; an unreported
                // ID gets only its ID and kind.
                ModuleData reported = m_Instrument.GetModules(ModuleData.Syringe).Find(m => m.ID == syringeID);
                if (reported != null)
                {
                    syringe.Type = reported.Type;
                    syringe.Capacity = reported.Capacity;
                }
                methodObjects.Syringe_Module = syringe;
            }

            string primaryID = GetSelectedID(comboBoxPrimaryTray);
            if (primaryID != GetID(methodObjects.PrimaryCooledTray_Module))
            {
                // The ID written is the selected text as it stands, including the "none" text when
                // that is chosen.
                methodObjects.PrimaryCooledTray_Module = NewTray(primaryID);
            }

            string secondaryID = GetSelectedID(comboBoxSecondaryTray);
            if (secondaryID != GetID(methodObjects.SecondaryCooledTray_Module))
            {
                methodObjects.SecondaryCooledTray_Module = NewTray(secondaryID);
            }
        }

        public override bool IsModified(TriPlusIIMethodData savedData)
        {
            if (!m_Shown || savedData == null || savedData.MethodObjects == null)
            {
                return false;
            }
            // Only IDs are compared, as strings; type and capacity never count as a change.
            return GetSelectedID(comboBoxSyringe) != GetID(savedData.MethodObjects.Syringe_Module) ||
                GetSelectedID(comboBoxPrimaryTray) != GetID(savedData.MethodObjects.PrimaryCooledTray_Module) ||
                GetSelectedID(comboBoxSecondaryTray) != GetID(savedData.MethodObjects.SecondaryCooledTray_Module);
        }

        /// <summary>
        /// A null module or a null ID both give "".
        /// </summary>
        private static string GetID(ModuleData module)
        {
            return module != null && module.ID != null ? module.ID : "";
        }

        private static string GetSelectedID(ComboBox comboBox)
        {
            // The items are strings, so ToString yields the ID itself.
            return comboBox.SelectedItem != null ? comboBox.SelectedItem.ToString() : "";
        }

        /// <summary>
        /// A cooled tray with the given ID; its other fields come from the reported module.
        /// </summary>
        private ModuleData NewTray(string id)
        {
            ModuleData tray = new ModuleData { ID = id, Kind = ModuleData.CooledTray };
            ModuleData reported = m_Instrument.GetModules(ModuleData.CooledTray).Find(m => m.ID == id);
            if (reported != null)
            {
                tray.Capacity = reported.Capacity;
                tray.Type = reported.Type;
            }
            return tray;
        }

        /// <summary>
        /// The choices are the fixed ones, then the IDs of the reported modules of the kind, then
        /// the method's own ID when it is none of these; the state label marks that last case.
        /// </summary>
        private void Fill(ComboBox comboBox, Label stateLabel, List<string> choices, string kind, string selectedID)
        {
            foreach (ModuleData module in m_Instrument.GetModules(kind))
            {
                if (module.ID != null && !choices.Contains(module.ID))
                {
                    choices.Add(module.ID);
                }
            }
            // An empty selectedID is not among the choices, so it is added as an empty item; the
            // state label still stays blank because of its length check.
            bool installed = choices.Contains(selectedID);
            if (!installed)
            {
                choices.Add(selectedID);
            }

            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            foreach (string choice in choices)
            {
                comboBox.Items.Add(choice);
            }
            // selectedID is always in the list by now, so the selection is found. The change
            // handler it fires sets the label, which the next lines then set again.
            comboBox.SelectedItem = selectedID;
            comboBox.EndUpdate();

            stateLabel.Text = installed || selectedID.Length == 0 ? "" : NotInstalledText;
        }

        private void comboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            // The sender picks the slot, and any box that is neither the syringe box nor the
            // primary tray box is treated as the secondary tray.
            Label stateLabel = comboBox == comboBoxSyringe ? labelSyringeState : comboBox == comboBoxPrimaryTray ? labelPrimaryTrayState : labelSecondaryTrayState;
            string id = GetSelectedID(comboBox);
            string kind = comboBox == comboBoxSyringe ? ModuleData.Syringe : ModuleData.CooledTray;
            // An empty ID, the "none" text and any reported ID of the slot's kind count as
            // installed. Picking the method's unreported ID again brings the mark back.
            bool installed = id.Length == 0 || id == ResourceUtility.GetString("General_None") || m_Instrument.GetModules(kind).Exists(m => m.ID == id);
            stateLabel.Text = installed ? "" : NotInstalledText;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            labelSyringe = NewLabel("labelSyringe", "Syringe:", 12);
            comboBoxSyringe = NewComboBox("comboBoxSyringe", 12);
            labelSyringeState = NewStateLabel("labelSyringeState", 12);
            labelPrimaryTray = NewLabel("labelPrimaryTray", "Primary cooled tray:", 44);
            comboBoxPrimaryTray = NewComboBox("comboBoxPrimaryTray", 44);
            labelPrimaryTrayState = NewStateLabel("labelPrimaryTrayState", 44);
            labelSecondaryTray = NewLabel("labelSecondaryTray", "Secondary cooled tray:", 76);
            comboBoxSecondaryTray = NewComboBox("comboBoxSecondaryTray", 76);
            labelSecondaryTrayState = NewStateLabel("labelSecondaryTrayState", 76);

            this.Controls.Add(labelSyringe);
            this.Controls.Add(comboBoxSyringe);
            this.Controls.Add(labelSyringeState);
            this.Controls.Add(labelPrimaryTray);
            this.Controls.Add(comboBoxPrimaryTray);
            this.Controls.Add(labelPrimaryTrayState);
            this.Controls.Add(labelSecondaryTray);
            this.Controls.Add(comboBoxSecondaryTray);
            this.Controls.Add(labelSecondaryTrayState);
            this.Name = "ModuleSelectionCtrl";
            this.Size = new Size(460, 110);
            this.ResumeLayout(false);
        }

        private static Label NewLabel(string name, string text, int top)
        {
            Label label = new Label();
            label.Name = name;
            label.Text = text;
            label.Location = new Point(12, top);
            label.Size = new Size(140, 21);
            label.TextAlign = ContentAlignment.MiddleLeft;
            return label;
        }

        private static Label NewStateLabel(string name, int top)
        {
            Label label = new Label();
            label.Name = name;
            label.Location = new Point(340, top);
            label.Size = new Size(110, 21);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.ForeColor = Color.Firebrick;
            return label;
        }

        /// <summary>
        /// Not static because it attaches this control's selection handler; rows sit at tops 12, 44
        /// and 76, 32 pixels apart.
        /// </summary>
        private ComboBox NewComboBox(string name, int top)
        {
            ComboBox comboBox = new ComboBox();
            comboBox.Name = name;
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Location = new Point(156, top);
            comboBox.Size = new Size(180, 21);
            comboBox.SelectedIndexChanged += new EventHandler(comboBox_SelectedIndexChanged);
            return comboBox;
        }
    }
}
