/*
 * Lets the user edit the tray modules of an instrument configuration in a grid, while the non-tray
 * modules pass through unchanged. SetData reads the UTF-8 XML bytes, keeps the non-tray modules in
 * m_OtherModules, and fills one grid row per tray, tagging each row with its ModuleData. GetData
 * rebuilds the configuration from the rows, starting each tray from Clone() of the row's tag, or
 * from a new ModuleData for added rows, and then appends the kept modules. OK closes only when
 * CheckTrays finds nothing wrong. Call SetData before GetData, because m_OtherModules starts
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Edits the trays of the instrument's module configuration (ID, kind and vial count); the
    /// other modules are kept as they are. The configuration is the UTF-8 XML of a
    /// TriPlusIIInstrumentData.
    /// </summary>
    public class TrayConfigurationDialog : Form
    {
        /// <summary>
        /// Vial count given to each row added with Add Tray.
        /// </summary>
        private const int DefaultCapacity = 32;

        private DataGridView gridTrays;
        private DataGridViewTextBoxColumn columnID;
        private DataGridViewComboBoxColumn columnKind;
        private DataGridViewTextBoxColumn columnCapacity;
        private Button buttonAdd;
        private Button buttonRemove;
        private Label labelOthers;
        private Button buttonOK;
        private Button buttonCancel;
        /// <summary>
        /// Non-tray modules from the last SetData. GetData appends them after the trays, and
        /// CheckTrays and Add Tray treat their IDs as taken.
        /// </summary>
        private List<ModuleData> m_OtherModules = new List<ModuleData>();

        public TrayConfigurationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads a document of the given type from its UTF-8 XML bytes; null when there are none
        /// or they cannot be read.
        /// </summary>
        internal static object ReadDocument(Type type, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                // GetString keeps a leading byte order mark, so it is trimmed off before the text
                // reaches Deserialize.
                string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
                // Whitespace-only text gives null without deserializing. Any exception from
                // decoding or deserializing is logged and also gives null.
                return text.Trim().Length > 0 ? ValueObjectBase.Deserialize(type, text) : null;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// The modules of a configuration; none when it is missing or cannot be read.
        /// </summary>
        internal static TriPlusIIInstrumentData ReadModules(byte[] configuration)
        {
            // The as cast also gives null when Deserialize returns another type, and ?? then
            // supplies an empty configuration, so callers never get null.
            TriPlusIIInstrumentData modules = ReadDocument(typeof(TriPlusIIInstrumentData), configuration) as TriPlusIIInstrumentData;
            return modules ?? new TriPlusIIInstrumentData();
        }

        internal static bool IsTray(ModuleData module)
        {
            // Only Tray and CooledTray count as trays, the same two kinds the Kind column offers.
            return module.Kind == ModuleData.Tray || module.Kind == ModuleData.CooledTray;
        }

        /// <summary>
        /// Shows the trays of a configuration; null or an unreadable one shows none.
        /// </summary>
        public void SetData(byte[] configuration)
        {
            TriPlusIIInstrumentData modules = ReadModules(configuration);
            m_OtherModules = modules.Modules.FindAll(m => !IsTray(m));
            gridTrays.Rows.Clear();
            foreach (ModuleData tray in modules.Modules.FindAll(IsTray))
            {
                // Capacity is shown as current-culture text and parsed back with the same culture
                // in GetData and CheckTrays.
                int index = gridTrays.Rows.Add(tray.ID, tray.Kind, tray.Capacity.ToString(CultureInfo.CurrentCulture));
                // The tag keeps the original module so GetData can start from its clone.
                gridTrays.Rows[index].Tag = tray;
            }

            List<string> others = m_OtherModules.ConvertAll(m => m.ID + " (" + m.Kind + ")");
            labelOthers.Text = "Other modules, kept as they are: " + (others.Count > 0 ? string.Join(", ", others.ToArray()) : "none");
        }

        /// <summary>
        /// The edited configuration: the trays as listed, then the other modules.
        /// </summary>
        public byte[] GetData()
        {
            TriPlusIIInstrumentData modules = new TriPlusIIInstrumentData();
            foreach (DataGridViewRow row in gridTrays.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                ModuleData original = row.Tag as ModuleData;
                ModuleData tray = original != null ? (ModuleData)original.Clone() : new ModuleData();
                tray.ID = GetText(row, 0).Trim();
                tray.Kind = GetText(row, 1);
                int capacity;
                // Text that does not parse, such as "abc", becomes 0. CheckTrays refuses it when
                // the user presses OK, but GetData itself does not check.
                tray.Capacity = int.TryParse(GetText(row, 2).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out capacity) ? capacity : 0;
                modules.Modules.Add(tray);
            }
            // Trays always come first, so a configuration read as [Syringe1, Tray1] is written
            // back as [Tray1, Syringe1].
            modules.Modules.AddRange(m_OtherModules);
            return Encoding.UTF8.GetBytes(modules.Serialize());
        }

        private static string GetText(DataGridViewRow row, int column)
        {
            object value = row.Cells[column].Value;
            return value != null ? value.ToString() : "";
        }

        /// <summary>
        /// Null when every tray has an ID of its own and at least one vial, else what is wrong.
        /// </summary>
        private string CheckTrays()
        {
            // Seeding the list with the other modules' IDs stops a tray from reusing, say, a
            // syringe's ID. The string comparison is case-sensitive, so "Tray1" and "tray1" are
            // both accepted.
            List<string> ids = m_OtherModules.ConvertAll(m => m.ID);
            foreach (DataGridViewRow row in gridTrays.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                string id = GetText(row, 0).Trim();
                int capacity;
                if (id.Length == 0)
                {
                    return "Every tray needs an ID.";
                }
                if (ids.Contains(id))
                {
                    return "The ID \"" + id + "\" is used twice.";
                }
                ids.Add(id);
                // "0", "-3" and "2.5" all fail here. Only the first problem found is reported.
                if (!int.TryParse(GetText(row, 2).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out capacity) || capacity < 1)
                {
                    return "The capacity of tray \"" + id + "\" must be a whole number of at least 1.";
                }
            }
            return null;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Commits the cell being edited so its text is in Value before the check runs.
            gridTrays.EndEdit();
            string message = CheckTrays();
            if (message != null)
            {
                MessageBox.Show(this, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Setting DialogResult closes the modal dialog.
            this.DialogResult = DialogResult.OK;
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            gridTrays.EndEdit();
            List<string> ids = m_OtherModules.ConvertAll(m => m.ID);
            foreach (DataGridViewRow row in gridTrays.Rows)
            {
                ids.Add(GetText(row, 0).Trim());
            }
            // Takes the lowest free number: if Tray1 and Tray3 are taken, the new row gets Tray2.
            int number = 1;
            while (ids.Contains("Tray" + number.ToString()))
            {
                number++;
            }
            int index = gridTrays.Rows.Add("Tray" + number.ToString(), ModuleData.Tray, DefaultCapacity.ToString(CultureInfo.CurrentCulture));
            gridTrays.CurrentCell = gridTrays.Rows[index].Cells[0];
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            DataGridViewCell cell = gridTrays.CurrentCell;
            if (cell != null && !gridTrays.Rows[cell.RowIndex].IsNewRow)
            {
                // Drops any edit in progress before its row is removed.
                gridTrays.CancelEdit();
                gridTrays.Rows.RemoveAt(cell.RowIndex);
            }
        }

        /// <summary>
        /// ClientSize is set before DialogButtonBar.Create, which sizes the bar from it. The bar
        /// docks below the 300 pixels used by the grid, buttons and label.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(420, 300 + DialogButtonBar.Height);

            columnID = new DataGridViewTextBoxColumn();
            columnID.Name = "columnID";
            columnID.HeaderText = "ID";
            columnID.Width = 150;
            columnKind = new DataGridViewComboBoxColumn();
            columnKind.Name = "columnKind";
            columnKind.HeaderText = "Kind";
            columnKind.Items.AddRange(ModuleData.Tray, ModuleData.CooledTray);
            columnKind.Width = 120;
            columnCapacity = new DataGridViewTextBoxColumn();
            columnCapacity.Name = "columnCapacity";
            columnCapacity.HeaderText = "Capacity";
            columnCapacity.Width = 80;

            gridTrays = new DataGridView();
            gridTrays.Name = "gridTrays";
            gridTrays.Location = new Point(12, 12);
            gridTrays.Size = new Size(396, 210);
            gridTrays.AllowUserToAddRows = false;
            gridTrays.AllowUserToDeleteRows = true;
            gridTrays.AllowUserToResizeRows = false;
            gridTrays.RowHeadersWidth = 24;
            gridTrays.SelectionMode = DataGridViewSelectionMode.CellSelect;
            gridTrays.MultiSelect = false;
            gridTrays.Columns.AddRange(new DataGridViewColumn[] { columnID, columnKind, columnCapacity });

            buttonAdd = DialogButtonBar.NewButton("buttonAdd", "Add Tray", 12);
            buttonAdd.Location = new Point(12, 228);
            buttonAdd.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            buttonAdd.Click += new EventHandler(buttonAdd_Click);
            buttonRemove = DialogButtonBar.NewButton("buttonRemove", "Remove", 98);
            buttonRemove.Location = new Point(98, 228);
            buttonRemove.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            buttonRemove.Click += new EventHandler(buttonRemove_Click);

            labelOthers = new Label();
            labelOthers.Name = "labelOthers";
            labelOthers.Location = new Point(12, 262);
            labelOthers.Size = new Size(396, 34);
            labelOthers.AutoEllipsis = true;

            this.Controls.Add(gridTrays);
            this.Controls.Add(buttonAdd);
            this.Controls.Add(buttonRemove);
            this.Controls.Add(labelOthers);
            this.Controls.Add(DialogButtonBar.Create(this, out buttonOK, out buttonCancel));
            buttonOK.Click += new EventHandler(buttonOK_Click);
            DialogButtonBar.SetDialogStyle(this, "Tray Configuration");
            this.Name = "TrayConfigurationDialog";
            this.ResumeLayout(false);
        }
    }
}
