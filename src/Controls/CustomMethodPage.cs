/*
 * Shows a custom method's description, script name and parameters, and writes edited parameter
 * values back. ShowData puts a clone of each parameter into the Tag of its grid row.
 * GetShownParameters copies the cell values into those clones, and GetData, ValidateUI and
 * IsModified then work on them. The two buttons raise editor events whose OutData may carry
 * parameters from the instrument. Those are shown through a clone of the bound method, so the
 * bound method stays as it was until GetData writes them. m_Shown keeps GetData, validation and
 * IsModified idle until the grid has been filled once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Controls
{
    /// <summary>
    /// The page of a custom method: its description, its script and a grid of the script's
    /// parameters, whose values the user edits.
    /// </summary>
    public class CustomMethodPage : MethodBaseCtrl
    {
        /// <summary>
        /// These indexes must follow the order in which InitializeComponent adds the columns. The
        /// row's Tag, not the hidden Name cell, is what identifies a row's parameter.
        /// </summary>
        private const int ColumnName = 0;
        private const int ColumnCaption = 1;
        private const int ColumnValue = 2;
        private const int ColumnUnit = 3;
        private const int ColumnRange = 4;

        private Panel panelTop;
        private Label labelDescription;
        private TextBox textBoxDescription;
        private Label labelScript;
        private TextBox textBoxScript;
        private DataGridView dataGridViewParameters;
        private FlowLayoutPanel panelButtons;
        private Button buttonReadScript;
        private Button buttonGetParameters;

        /// <summary>
        /// The method last shown. The buttons give it the parameters read from the instrument.
        /// </summary>
        private TriPlusIIMethodData m_Bound;
        /// <summary>
        /// False until ShowData has filled the grid once; before that the page writes nothing,
        /// reports no change and accepts any data.
        /// </summary>
        private bool m_Shown = false;

        public CustomMethodPage()
        {
            InitializeComponent();
        }

        public override void SetData(TriPlusIIMethodData data)
        {
            base.SetData(data);
            if (data == null)
            {
                return;
            }
            // m_Bound keeps the caller's own object, while the rows get clones of its parameters.
            m_Bound = data;
            ShowData(data);
        }

        public override void GetData(ref TriPlusIIMethodData data)
        {
            if (!m_Shown || data == null)
            {
                return;
            }
            // Ends an edit in progress so that the value being typed is part of what is written.
            CommitEdit();

            List<TriPlusIIParameterDefinition> shown = GetShownParameters();
            // The names match only when the counts are equal and each shown name is found in the
            // data. For example, data A, B against grid A, C gives false, since C is not found.
            bool sameNames = shown.Count == data.MethodParameterValues.Count;
            foreach (TriPlusIIParameterDefinition parameter in shown)
            {
                if (!data.MethodParameterValues.Exists(p => p.Name == parameter.Name))
                {
                    sameNames = false;
                }
            }

            if (sameNames)
            {
                // In this branch the data keeps its own parameter objects, and only the values
                // that differ are set.
                foreach (TriPlusIIParameterDefinition parameter in shown)
                {
                    TriPlusIIParameterDefinition target = data.MethodParameterValues.Find(p => p.Name == parameter.Name);
                    if (target.Value != parameter.Value)
                    {
                        target.Value = parameter.Value;
                    }
                }
            }
            else
            {
                // The page shows the parameters of another script (read from the instrument since
                // the data was shown), so they replace the ones the data holds.
                data.MethodParameterValues = shown.ConvertAll(p => (TriPlusIIParameterDefinition)p.Clone());
            }
        }

        /// <summary>
        /// Each shown parameter checks its own value. The first message stops the loop, is shown by
        /// Refuse and comes back in errMsg.
        /// </summary>
        public override bool ValidateUI(bool isOverride, ref string errMsg)
        {
            if (!m_Shown)
            {
                return true;
            }
            CommitEdit();
            foreach (TriPlusIIParameterDefinition parameter in GetShownParameters())
            {
                string message = parameter.Validate(parameter.Value);
                if (message != null)
                {
                    return Refuse(message, ref errMsg);
                }
            }
            return true;
        }

        public override bool ValidateData(bool isOverride, ref string errMsg)
        {
            return ValidateUI(isOverride, ref errMsg);
        }

        public override bool IsModified(TriPlusIIMethodData savedData)
        {
            // There is no CommitEdit here, so a value still being typed is not counted. Values
            // compare as strings, so a saved "5" against a shown "5.0" counts as modified.
            if (!m_Shown || savedData == null)
            {
                return false;
            }
            List<TriPlusIIParameterDefinition> shown = GetShownParameters();
            if (shown.Count != savedData.MethodParameterValues.Count)
            {
                return true;
            }
            foreach (TriPlusIIParameterDefinition parameter in shown)
            {
                TriPlusIIParameterDefinition saved = savedData.MethodParameterValues.Find(p => p.Name == parameter.Name);
                if (saved == null || saved.Value != parameter.Value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the page from a method. The grid rows hold copies of its parameters.
        /// </summary>
        private void ShowData(TriPlusIIMethodData data)
        {
            // Any edit is ended before the rows it belongs to are cleared.
            CommitEdit();
            textBoxDescription.Text = data.MethodDescription ?? "";
            textBoxScript.Text = data.MethodScriptName ?? "";

            dataGridViewParameters.Rows.Clear();
            foreach (TriPlusIIParameterDefinition source in data.MethodParameterValues)
            {
                // The row holds a clone, so grid edits reach the method only through GetData.
                TriPlusIIParameterDefinition parameter = (TriPlusIIParameterDefinition)source.Clone();
                int index = dataGridViewParameters.Rows.Add();
                DataGridViewRow row = dataGridViewParameters.Rows[index];
                row.Tag = parameter;
                row.Cells[ColumnName].Value = parameter.Name;
                row.Cells[ColumnCaption].Value = string.IsNullOrEmpty(parameter.Caption) ? parameter.Name : parameter.Caption;
                row.Cells[ColumnUnit].Value = parameter.Unit;
                row.Cells[ColumnRange].Value = GetRange(parameter);

                // Choices win over Modules. A parameter with neither keeps the column's plain text
                // cell.
                string[] choices = parameter.Choices.Length > 0 ? parameter.Choices : parameter.Modules;
                if (choices.Length > 0)
                {
                    DataGridViewComboBoxCell cell = new DataGridViewComboBoxCell();
                    cell.Items.AddRange(choices);
                    // For choices A and B with value C, the items become A, B, C, so the combo
                    // cell can hold C.
                    if (Array.IndexOf(choices, parameter.Value ?? "") < 0)
                    {
                        // A value that is not (or no longer) offered stays as it is.
                        cell.Items.Add(parameter.Value ?? "");
                    }
                    cell.FlatStyle = FlatStyle.Flat;
                    row.Cells[ColumnValue] = cell;
                }
                // The value is set after any combo cell has replaced the text cell, so it lands in
                // the cell the row shows.
                row.Cells[ColumnValue].Value = parameter.Value ?? "";
            }
            m_Shown = true;
        }

        /// <summary>
        /// The shown parameters, each with the value its row holds now.
        /// </summary>
        private List<TriPlusIIParameterDefinition> GetShownParameters()
        {
            List<TriPlusIIParameterDefinition> parameters = new List<TriPlusIIParameterDefinition>();
            foreach (DataGridViewRow row in dataGridViewParameters.Rows)
            {
                // Rows without a parameter in their Tag are skipped. A null cell value becomes an
                // empty string.
                TriPlusIIParameterDefinition parameter = row.Tag as TriPlusIIParameterDefinition;
                if (parameter == null)
                {
                    continue;
                }
                object value = row.Cells[ColumnValue].Value;
                // The value goes into the row's own clone, so the returned objects are the ones
                // the rows keep, and every later read changes them again. That is why GetData
                // clones them when it replaces the data's list.
                parameter.Value = value != null ? value.ToString() : "";
                parameters.Add(parameter);
            }
            return parameters;
        }

        private static string GetRange(TriPlusIIParameterDefinition parameter)
        {
            if (!parameter.IsNumber)
            {
                return "";
            }
            // Invariant culture keeps the decimal point a dot whatever the locale. A NaN bound
            // stays empty, so Minimum 0 with Maximum NaN gives "0..". A parameter that is not a
            // number gets no range at all.
            string minimum = double.IsNaN(parameter.Minimum) ? "" : parameter.Minimum.ToString(CultureInfo.InvariantCulture);
            string maximum = double.IsNaN(parameter.Maximum) ? "" : parameter.Maximum.ToString(CultureInfo.InvariantCulture);
            return minimum + ".." + maximum;
        }

        private void CommitEdit()
        {
            if (dataGridViewParameters.IsCurrentCellInEditMode)
            {
                dataGridViewParameters.EndEdit();
            }
        }

        /// <summary>
        /// Asks the instrument (through the editor manager) for the parameters of a script and,
        /// when it answers with some, shows them.
        /// </summary>
        private void RequestParameters(string eventName, string requestData)
        {
            // Without a bound method nothing is requested.
            if (m_Bound == null)
            {
                return;
            }
            try
            {
                DataEventArgs request = new DataEventArgs("", requestData);
                RaiseEditorEvent(eEventType.Custom, eventName, request);

                // OutData is read right after the event is raised. Anything but a non-empty
                // dictionary of parameters leaves the page as it is.
                IDictionary<string, TriPlusIIParameterDefinition> parameters = request.OutData as IDictionary<string, TriPlusIIParameterDefinition>;
                if (parameters != null && parameters.Count > 0)
                {
                    // The page shows them until GetData hands them on, so that the method counts
                    // as modified.
                    TriPlusIIMethodData read = (TriPlusIIMethodData)m_Bound.Clone();
                    // The read parameters go into a clone. ShowData does not touch m_Bound, so
                    // both buttons keep using the bound method's script and script name.
                    read.SetParameters(parameters);
                    ShowData(read);
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the page keeps what it showed.
                LogUtility.LogError(ex);
            }
        }

        private void buttonReadScript_Click(object sender, EventArgs e)
        {
            if (m_Bound != null)
            {
                // This button sends the method's script itself; the other button sends only the
                // script's name.
                RequestParameters("ReadMethodScripRequested", m_Bound.MethodScript);
            }
        }

        private void buttonGetParameters_Click(object sender, EventArgs e)
        {
            if (m_Bound != null)
            {
                RequestParameters("GetMethodParametersFromInstrumentRequested", m_Bound.MethodScriptName);
            }
        }

        private void dataGridViewParameters_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // A choice takes effect at once, not only when the cell is left.
            if (dataGridViewParameters.IsCurrentCellDirty && dataGridViewParameters.CurrentCell is DataGridViewComboBoxCell)
            {
                dataGridViewParameters.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void dataGridViewParameters_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Suppresses the exception the grid would otherwise throw for a value a cell cannot
            // take.
            e.ThrowException = false;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            labelDescription = new Label();
            labelDescription.Name = "labelDescription";
            labelDescription.Text = "Description:";
            labelDescription.Location = new Point(6, 8);
            labelDescription.Size = new Size(90, 21);
            labelDescription.TextAlign = ContentAlignment.MiddleLeft;

            textBoxDescription = new TextBox();
            textBoxDescription.Name = "textBoxDescription";
            textBoxDescription.ReadOnly = true;
            textBoxDescription.Multiline = true;
            textBoxDescription.ScrollBars = ScrollBars.Vertical;
            textBoxDescription.Location = new Point(100, 8);
            textBoxDescription.Size = new Size(380, 44);
            textBoxDescription.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            labelScript = new Label();
            labelScript.Name = "labelScript";
            labelScript.Text = "Script:";
            labelScript.Location = new Point(6, 58);
            labelScript.Size = new Size(90, 21);
            labelScript.TextAlign = ContentAlignment.MiddleLeft;

            textBoxScript = new TextBox();
            textBoxScript.Name = "textBoxScript";
            textBoxScript.ReadOnly = true;
            textBoxScript.Location = new Point(100, 58);
            textBoxScript.Size = new Size(380, 21);
            textBoxScript.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            panelTop = new Panel();
            panelTop.Name = "panelTop";
            panelTop.Dock = DockStyle.Top;
            panelTop.Size = new Size(490, 88);
            panelTop.Controls.Add(labelDescription);
            panelTop.Controls.Add(textBoxDescription);
            panelTop.Controls.Add(labelScript);
            panelTop.Controls.Add(textBoxScript);

            dataGridViewParameters = new DataGridView();
            dataGridViewParameters.Name = "dataGridViewParameters";
            dataGridViewParameters.Dock = DockStyle.Fill;
            dataGridViewParameters.AllowUserToAddRows = false;
            dataGridViewParameters.AllowUserToDeleteRows = false;
            dataGridViewParameters.AllowUserToResizeRows = false;
            dataGridViewParameters.RowHeadersVisible = false;
            dataGridViewParameters.SelectionMode = DataGridViewSelectionMode.CellSelect;
            dataGridViewParameters.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewParameters.BackgroundColor = SystemColors.Window;
            dataGridViewParameters.Columns.Add(NewColumn("ColumnName", "Name", 0, false));
            dataGridViewParameters.Columns.Add(NewColumn("ColumnCaption", "Parameter", 40, true));
            dataGridViewParameters.Columns.Add(NewColumn("ColumnValue", "Value", 25, false));
            dataGridViewParameters.Columns.Add(NewColumn("ColumnUnit", "Unit", 12, true));
            dataGridViewParameters.Columns.Add(NewColumn("ColumnRange", "Range", 23, true));
            dataGridViewParameters.Columns[ColumnName].Visible = false;
            dataGridViewParameters.CurrentCellDirtyStateChanged += new EventHandler(dataGridViewParameters_CurrentCellDirtyStateChanged);
            dataGridViewParameters.DataError += new DataGridViewDataErrorEventHandler(dataGridViewParameters_DataError);

            buttonReadScript = new Button();
            buttonReadScript.Name = "buttonReadScript";
            buttonReadScript.Text = "Read Script from Instrument";
            buttonReadScript.Size = new Size(190, 25);
            buttonReadScript.Click += new EventHandler(buttonReadScript_Click);

            buttonGetParameters = new Button();
            buttonGetParameters.Name = "buttonGetParameters";
            buttonGetParameters.Text = "Get Parameters from Instrument";
            buttonGetParameters.Size = new Size(210, 25);
            buttonGetParameters.Click += new EventHandler(buttonGetParameters_Click);

            panelButtons = new FlowLayoutPanel();
            panelButtons.Name = "panelButtons";
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Size = new Size(490, 36);
            panelButtons.Padding = new Padding(3, 4, 3, 0);
            panelButtons.Controls.Add(buttonReadScript);
            panelButtons.Controls.Add(buttonGetParameters);

            // The grid comes first so that it fills what the top and bottom panels leave.
            this.Controls.Add(dataGridViewParameters);
            this.Controls.Add(panelTop);
            this.Controls.Add(panelButtons);
            this.Name = "CustomMethodPage";
            this.Size = new Size(500, 300);
            this.ResumeLayout(false);
        }

        private static DataGridViewTextBoxColumn NewColumn(string name, string header, float weight, bool readOnly)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            // A fill weight must be positive, so the hidden Name column's weight of 0 becomes 1.
            column.FillWeight = weight > 0 ? weight : 1;
            column.ReadOnly = readOnly;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            return column;
        }
    }
}
