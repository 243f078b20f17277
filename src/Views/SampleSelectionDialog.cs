/*
 * Lets the user tick vials tray by tray and hands back the ticked ones. SetData fills the tray
 * combo box and gives each tray an empty set of numbers. Picking a tray refills the checked list
 * from that tray's capacity and set, and each tick or untick updates the set through
 * listVials_ItemCheck. m_Trays and the combo box items are kept index for index, so CurrentTray
 * can map the combo box index back to its tray. GetSelectedSamples reads only the sets, so vials
 * ticked on a tray that is no longer shown still count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Brimerel.TriPlusII.DataObjects;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Chooses vials on the trays of the instrument's module configuration. A vial is named
    /// "TrayID:number", the number counting from 1 to the tray's capacity. The choice is kept
    /// while the user looks at other trays.
    /// </summary>
    public class SampleSelectionDialog : Form
    {
        private Label labelTray;
        private ComboBox comboBoxTray;
        private CheckedListBox listVials;
        private Button buttonAll;
        private Button buttonNone;
        private Label labelSelected;
        private Button buttonOK;
        private Button buttonCancel;
        /// <summary>
        /// Holds the trays in the same order as comboBoxTray.Items, so item i of the combo box is
        /// tray i here; CurrentTray depends on this.
        /// </summary>
        private List<ModuleData> m_Trays = new List<ModuleData>();
        // The chosen vial numbers of each tray, by tray ID.
        private readonly Dictionary<string, SortedSet<int>> m_Selected = new Dictionary<string, SortedSet<int>>();
        /// <summary>
        /// True while FillVials rebuilds the list, so any ItemCheck event that arrives then does
        /// not change m_Selected.
        /// </summary>
        private bool m_Filling = false;

        public SampleSelectionDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the trays of a configuration (UTF-8 XML of a TriPlusIIInstrumentData) with no
        /// vial chosen; null or an unreadable one shows none.
        /// </summary>
        public void SetData(byte[] configuration)
        {
            // The list and the sets are reset before the combo box is cleared and refilled, so the
            // three stay in step.
            m_Trays = new List<ModuleData>();
            m_Selected.Clear();
            comboBoxTray.BeginUpdate();
            comboBoxTray.Items.Clear();
            foreach (ModuleData tray in TrayConfigurationDialog.ReadModules(configuration).Modules.FindAll(TrayConfigurationDialog.IsTray))
            {
                // A vial name has to tell its tray, so a second tray with the same ID is left out.
                if (tray.ID != null && !m_Selected.ContainsKey(tray.ID))
                {
                    m_Trays.Add(tray);
                    m_Selected[tray.ID] = new SortedSet<int>();
                    comboBoxTray.Items.Add(tray.ID);
                }
            }
            comboBoxTray.EndUpdate();
            // Setting index 0 after the clear changes the selection, so SelectedIndexChanged runs
            // FillVials; with no trays nothing raises it, so FillVials is called directly to empty
            // the list and the count.
            if (comboBoxTray.Items.Count > 0)
            {
                comboBoxTray.SelectedIndex = 0;
            }
            else
            {
                FillVials();
            }
        }

        /// <summary>
        /// The same for a configuration read as an XML document; null shows none.
        /// </summary>
        public void SetData(XmlDocument document)
        {
            // Passes the document's outer XML, encoded as UTF-8, to the byte overload.
            SetData(document != null ? Encoding.UTF8.GetBytes(document.OuterXml) : null);
        }

        /// <summary>
        /// The chosen vials, tray by tray in configuration order, and their numbers in their tray.
        /// </summary>
        public void GetSelectedSamples(out string[] vials, out int[] vialIndexes)
        {
            // Example: tray A with vials 3 and 1 ticked and tray B with vial 2 ticked give vials
            // "A:1", "A:3", "B:2" and numbers 1, 3, 2; the sorted sets order the numbers within a
            // tray.
            List<string> names = new List<string>();
            List<int> numbers = new List<int>();
            foreach (ModuleData tray in m_Trays)
            {
                // SetData adds a tray and its set together, so every tray in m_Trays has a set.
                foreach (int number in m_Selected[tray.ID])
                {
                    names.Add(tray.ID + ":" + number.ToString());
                    numbers.Add(number);
                }
            }
            vials = names.ToArray();
            vialIndexes = numbers.ToArray();
        }

        /// <summary>
        /// Counts the ticked vials of every tray, not only the one shown.
        /// </summary>
        private int SelectedCount
        {
            get
            {
                int count = 0;
                foreach (SortedSet<int> numbers in m_Selected.Values)
                {
                    count += numbers.Count;
                }
                return count;
            }
        }

        private ModuleData CurrentTray
        {
            get { return comboBoxTray.SelectedIndex >= 0 ? m_Trays[comboBoxTray.SelectedIndex] : null; }
        }

        private void FillVials()
        {
            m_Filling = true;
            listVials.BeginUpdate();
            listVials.Items.Clear();
            ModuleData tray = CurrentTray;
            if (tray != null)
            {
                SortedSet<int> selected = m_Selected[tray.ID];
                // Item index i shows vial i + 1, which listVials_ItemCheck relies on; a capacity
                // of zero or less gives an empty list.
                for (int number = 1; number <= tray.Capacity; number++)
                {
                    listVials.Items.Add(tray.ID + ":" + number.ToString(), selected.Contains(number));
                }
            }
            listVials.EndUpdate();
            m_Filling = false;
            UpdateSelectedText();
        }

        private void UpdateSelectedText()
        {
            labelSelected.Text = SelectedCount.ToString() + " vial(s) selected";
        }

        private void SetAllChecked(bool isChecked)
        {
            ModuleData tray = CurrentTray;
            if (tray == null)
            {
                return;
            }
            // SetItemChecked raises ItemCheck for each item, so Select All and Clear update
            // m_Selected through the same handler as a click.
            for (int i = 0; i < listVials.Items.Count; i++)
            {
                listVials.SetItemChecked(i, isChecked);
            }
        }

        private void comboBoxTray_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillVials();
        }

        private void listVials_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            ModuleData tray = CurrentTray;
            if (m_Filling || tray == null)
            {
                return;
            }
            // ItemCheck is raised before the check state changes, so the new state is read from
            // e.NewValue; adding a number already in the set changes nothing.
            if (e.NewValue == CheckState.Checked)
            {
                m_Selected[tray.ID].Add(e.Index + 1);
            }
            else
            {
                m_Selected[tray.ID].Remove(e.Index + 1);
            }
            UpdateSelectedText();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Without a ticked vial the dialog result is left as it is and a warning is shown.
            if (SelectedCount == 0)
            {
                MessageBox.Show(this, "Select at least one vial.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(320, 330 + DialogButtonBar.Height);

            labelTray = new Label();
            labelTray.Name = "labelTray";
            labelTray.Text = "Tray:";
            labelTray.Location = new Point(12, 12);
            labelTray.Size = new Size(50, 21);
            labelTray.TextAlign = ContentAlignment.MiddleLeft;

            comboBoxTray = new ComboBox();
            comboBoxTray.Name = "comboBoxTray";
            comboBoxTray.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxTray.Location = new Point(66, 12);
            comboBoxTray.Size = new Size(242, 21);
            comboBoxTray.SelectedIndexChanged += new EventHandler(comboBoxTray_SelectedIndexChanged);

            listVials = new CheckedListBox();
            listVials.Name = "listVials";
            listVials.CheckOnClick = true;
            listVials.IntegralHeight = false;
            listVials.MultiColumn = true;
            listVials.ColumnWidth = 72;
            listVials.Location = new Point(12, 42);
            listVials.Size = new Size(296, 230);
            listVials.ItemCheck += new ItemCheckEventHandler(listVials_ItemCheck);

            buttonAll = DialogButtonBar.NewButton("buttonAll", "Select All", 12);
            buttonAll.Location = new Point(12, 278);
            buttonAll.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            buttonAll.Click += delegate { SetAllChecked(true); };
            buttonNone = DialogButtonBar.NewButton("buttonNone", "Clear", 98);
            buttonNone.Location = new Point(98, 278);
            buttonNone.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            buttonNone.Click += delegate { SetAllChecked(false); };

            labelSelected = new Label();
            labelSelected.Name = "labelSelected";
            labelSelected.Location = new Point(12, 308);
            labelSelected.Size = new Size(296, 18);

            this.Controls.Add(labelTray);
            this.Controls.Add(comboBoxTray);
            this.Controls.Add(listVials);
            this.Controls.Add(buttonAll);
            this.Controls.Add(buttonNone);
            this.Controls.Add(labelSelected);
            this.Controls.Add(DialogButtonBar.Create(this, out buttonOK, out buttonCancel));
            buttonOK.Click += new EventHandler(buttonOK_Click);
            DialogButtonBar.SetDialogStyle(this, "Select Vials");
            this.Name = "SampleSelectionDialog";
            this.ResumeLayout(false);
            UpdateSelectedText();
        }
    }
}
