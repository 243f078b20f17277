using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Controls
{
    /// <summary>
    /// A page of values defined in the settings file (section "Page_" + page ID): one row per
    /// value with its caption, an editor and its unit. A value with choices gets a drop-down list.
    /// </summary>
    public class ValuePage : MethodBaseCtrl
    {
        private const int RowHeight = 28;
        private const int EditorWidth = 200;

        /// <summary>
        /// One entry of a drop-down list: the stored value and its display text.
        /// </summary>
        private class Choice
        {
            public string Value;
            public string Text;

            public override string ToString()
            {
                return Text;
            }
        }

        private readonly string m_PageID;
        private List<TriPlusIIParameterDefinition> m_Definitions;
        private readonly Dictionary<string, Control> m_Editors = new Dictionary<string, Control>();
        private TriPlusIIMethodData m_Bound;
        private bool m_Filling = false;
        private int m_NextTop = 12;

        /// <summary>
        /// A page of the editor: its page ID is its Name, which the view sets to the item ID.
        /// </summary>
        public ValuePage()
            : this(null)
        {
        }

        /// <summary>
        /// A page that shows the values of the given page ID, for example in a dialog.
        /// </summary>
        public ValuePage(string pageID)
        {
            m_PageID = pageID;
            this.AutoScroll = true;
            this.Size = new Size(500, 300);
        }

        public string PageID
        {
            get { return string.IsNullOrEmpty(m_PageID) ? this.Name : m_PageID; }
        }

        /// <summary>
        /// The top of the next free row, below the values, for controls that subclasses add.
        /// </summary>
        protected int NextTop
        {
            get { return m_NextTop; }
            set { m_NextTop = value; }
        }

        /// <summary>
        /// The method last shown; the view's handlers read it, so edits on a page are written
        /// through to it.
        /// </summary>
        protected TriPlusIIMethodData BoundData
        {
            get { return m_Bound; }
        }

        public override void SetData(TriPlusIIMethodData data)
        {
            base.SetData(data);
            if (data == null)
            {
                return;
            }
            m_Bound = data;
            if (m_Definitions == null)
            {
                CreateControls();
            }

            m_Filling = true;
            try
            {
                foreach (TriPlusIIParameterDefinition definition in m_Definitions)
                {
                    SetEditorValue(m_Editors[definition.Name], data.GetValue(definition.Name));
                }
            }
            finally
            {
                m_Filling = false;
            }
        }

        public override void GetData(ref TriPlusIIMethodData data)
        {
            if (m_Definitions == null || data == null)
            {
                return;
            }
            foreach (TriPlusIIParameterDefinition definition in m_Definitions)
            {
                data.SetValue(definition.Name, GetEditorValue(m_Editors[definition.Name]));
            }
        }

        public override bool ValidateUI(bool isOverride, ref string errMsg)
        {
            if (m_Definitions == null)
            {
                return true;
            }
            foreach (TriPlusIIParameterDefinition definition in m_Definitions)
            {
                string message = definition.Validate(GetEditorValue(m_Editors[definition.Name]));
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
            if (m_Definitions == null || savedData == null)
            {
                return false;
            }
            foreach (TriPlusIIParameterDefinition definition in m_Definitions)
            {
                if (GetEditorValue(m_Editors[definition.Name]) != savedData.GetValue(definition.Name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one row per value of the page. Runs once, on the first SetData.
        /// </summary>
        protected virtual void CreateControls()
        {
            m_Definitions = MethodSettings.GetPageDefinitions(PageID);

            this.SuspendLayout();
            int captionWidth = 150;
            foreach (TriPlusIIParameterDefinition definition in m_Definitions)
            {
                captionWidth = Math.Max(captionWidth, TextRenderer.MeasureText(GetCaption(definition), this.Font).Width + 10);
            }

            foreach (TriPlusIIParameterDefinition definition in m_Definitions)
            {
                Label caption = new Label();
                caption.Text = GetCaption(definition);
                caption.TextAlign = ContentAlignment.MiddleLeft;
                caption.Location = new Point(12, m_NextTop);
                caption.Size = new Size(captionWidth, 21);
                this.Controls.Add(caption);

                Control editor;
                if (definition.Choices.Length > 0)
                {
                    ComboBox comboBox = new ComboBox();
                    comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                    foreach (string value in definition.Choices)
                    {
                        comboBox.Items.Add(new Choice { Value = value, Text = DataValueMappingUtility.DataToString(value) });
                    }
                    comboBox.SelectedIndexChanged += new EventHandler(Editor_ValueChanged);
                    editor = comboBox;
                }
                else
                {
                    TextBox textBox = new TextBox();
                    textBox.TextChanged += new EventHandler(Editor_ValueChanged);
                    editor = textBox;
                }
                editor.Name = definition.Name;
                editor.Tag = definition;
                editor.Location = new Point(12 + captionWidth + 6, m_NextTop);
                editor.Size = new Size(EditorWidth, 21);
                this.Controls.Add(editor);
                m_Editors[definition.Name] = editor;

                Label unit = new Label();
                unit.Text = definition.Unit;
                unit.TextAlign = ContentAlignment.MiddleLeft;
                unit.Location = new Point(editor.Right + 6, m_NextTop);
                unit.Size = new Size(60, 21);
                this.Controls.Add(unit);

                m_NextTop += RowHeight;
            }
            m_NextTop += 8;
            this.ResumeLayout(false);
        }

        private static string GetCaption(TriPlusIIParameterDefinition definition)
        {
            return string.IsNullOrEmpty(definition.Caption) ? definition.Name : definition.Caption;
        }

        private static string GetEditorValue(Control editor)
        {
            ComboBox comboBox = editor as ComboBox;
            if (comboBox != null)
            {
                Choice choice = comboBox.SelectedItem as Choice;
                return choice != null ? choice.Value : "";
            }
            return editor.Text;
        }

        /// <summary>
        /// A stored value that is not one of the choices is added to the list, so that showing and
        /// reading back a method never changes it.
        /// </summary>
        private static void SetEditorValue(Control editor, string value)
        {
            value = value ?? "";
            ComboBox comboBox = editor as ComboBox;
            if (comboBox != null)
            {
                foreach (Choice choice in comboBox.Items)
                {
                    if (choice.Value == value)
                    {
                        if (comboBox.SelectedItem != choice)
                        {
                            comboBox.SelectedItem = choice;
                        }
                        return;
                    }
                }
                Choice extra = new Choice { Value = value, Text = value.Length > 0 ? DataValueMappingUtility.DataToString(value) : "" };
                comboBox.Items.Add(extra);
                comboBox.SelectedItem = extra;
            }
            else if (editor.Text != value)
            {
                editor.Text = value;
            }
        }

        private void Editor_ValueChanged(object sender, EventArgs e)
        {
            if (m_Filling)
            {
                return;
            }
            Control editor = (Control)sender;
            string value = GetEditorValue(editor);
            try
            {
                // On a page of the editor the view's handlers read the working copy, so it gets
                // the value first. A dialog leaves it alone until its OK.
                if (this.Parent is TabPage && m_Bound != null)
                {
                    m_Bound.SetValue(editor.Name, value);
                }
                RaiseEditorEvent(eEventType.SENT_TO_VIEW, editor.Name, value);
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
    }
}
