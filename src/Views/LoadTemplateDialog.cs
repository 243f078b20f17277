/*
 * Shows a list of template files for a working mode and, below it, the modules the loaded method
 * would use. Initialize stores the method, fills the list and selects the first entry. Each
 * selection change reads that template, gives it the method's instrument, environment and
 * configuration, fills in an installed syringe when none is named, and shows its modules. GetData
 * then writes the modules chosen in the control into the stored method. TemplateListCtrl builds
 * the list from the standard and user template folders and raises its own selection and
 * double-click events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Brimerel.TriPlusII.Controls;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Chooses a template of the method's mode (of every mode when it has none yet) and the
    /// modules the loaded method will use. The template's file is MainControl.GetData(), the
    /// chosen modules are GetData().MethodObjects.
    /// </summary>
    public class LoadTemplateDialog : Form
    {
        private TemplateListCtrl m_MainControl;
        private GroupBox groupBoxModules;
        private ModuleSelectionCtrl moduleSelectionCtrl;
        private Label labelTemplateState;
        private Button buttonOK;
        private Button buttonCancel;
        /// <summary>
        /// Initialize sets this field, and the selection handler needs it: the handler does nothing
        /// while it is null.
        /// </summary>
        private TriPlusIIMethodData m_Method;

        public LoadTemplateDialog()
        {
            InitializeComponent();
        }

        public bool ButtonCancelEnable
        {
            set { buttonCancel.Enabled = value; }
        }

        /// <summary>
        /// The list of templates; its GetData() is the chosen file.
        /// </summary>
        public TemplateListCtrl MainControl
        {
            get { return m_MainControl; }
        }

        /// <summary>
        /// Lists the templates of the method's mode and shows its modules, with the instrument's
        /// as the choices. The first template is selected.
        /// </summary>
        public void Initialize(TriPlusIIMethodData method)
        {
            // The method is stored before Fill because Fill raises SelectionChanged at once, and
            // the handler ignores changes while m_Method is null.
            m_Method = method ?? new TriPlusIIMethodData();
            // Filling selects nothing, which shows the method's own modules.
            m_MainControl.Fill(m_Method.WorkingMode);
            // Selecting raises SelectionChanged again, which loads this first template and shows
            // its modules. With an empty list, the method's own modules stay shown.
            m_MainControl.SelectFirst();
        }

        /// <summary>
        /// The method handed to Initialize with the chosen modules written into it.
        /// </summary>
        public TriPlusIIMethodData GetData()
        {
            if (m_Method == null)
            {
                m_Method = new TriPlusIIMethodData();
            }
            TriPlusIIMethodData method = m_Method;
            // The control writes the chosen modules through the ref argument, and the result is
            // kept as the stored method.
            moduleSelectionCtrl.GetData(ref method);
            m_Method = method;
            return method;
        }

        /// <summary>
        /// Shows the modules of the selected template, choosing among the instrument's.
        /// </summary>
        private void mainControl_SelectionChanged(object sender, EventArgs e)
        {
            if (m_Method == null)
            {
                return;
            }
            string fileName = m_MainControl.GetData();
            TriPlusIIMethodData template = new TriPlusIIMethodData();
            labelTemplateState.Text = "";
            // An empty path means nothing is selected, as right after Fill clears the list, so the
            // method's own modules are shown.
            if (fileName.Length == 0)
            {
                ShowModules(m_Method);
                return;
            }
            // A template that fails to load leaves the method's modules shown, with a note in red
            // under the list.
            if (!TriPlusIIMethodData.LoadTemplate(fileName, null, ref template))
            {
                labelTemplateState.Text = "The template cannot be read.";
                ShowModules(m_Method);
                return;
            }
            // Whatever the file held, the instrument, environment and configuration are replaced
            // by the method's, so the modules offered are the instrument's.
            template.InstrumentObjects = m_Method.InstrumentObjects;
            template.AppEnvironment = m_Method.AppEnvironment;
            template.Configuration = m_Method.Configuration;
            ChooseInstalledSyringe(template);
            ShowModules(template);
        }

        private void ShowModules(TriPlusIIMethodData method)
        {
            moduleSelectionCtrl.SetData2(method);
        }

        /// <summary>
        /// A template that names no syringe gets the first installed one of the kind its mode
        /// uses (a headspace syringe for Headspace, a liquid one otherwise), else the first one.
        /// </summary>
        private static void ChooseInstalledSyringe(TriPlusIIMethodData template)
        {
            if (template.MethodObjects == null || template.InstrumentObjects == null)
            {
                return;
            }
            // A syringe that has an ID is kept as the template named it.
            ModuleData syringe = template.MethodObjects.Syringe_Module;
            if (syringe != null && !string.IsNullOrEmpty(syringe.ID))
            {
                return;
            }
            List<ModuleData> installed = template.InstrumentObjects.GetModules(ModuleData.Syringe);
            eSyringeType type = template.WorkingMode == eWorkingMode.Headspace ? eSyringeType.Headspace : eSyringeType.Liquid;
            // For example, in Headspace mode with liquid and headspace syringes installed, the
            // headspace one wins. With only liquid syringes installed, Find fails and the first of
            // them is taken.
            ModuleData chosen = installed.Find(m => m.Type == type);
            if (chosen == null && installed.Count > 0)
            {
                chosen = installed[0];
            }
            if (chosen != null)
            {
                template.MethodObjects.Syringe_Module = (ModuleData)chosen.Clone();
            }
        }

        private void mainControl_ItemActivated(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it, so double-clicking a template works
            // like OK.
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(500, 390 + DialogButtonBar.Height);

            m_MainControl = new TemplateListCtrl();
            m_MainControl.Name = "mainControl";
            m_MainControl.Location = new Point(12, 12);
            m_MainControl.Size = new Size(476, 216);
            m_MainControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_MainControl.SelectionChanged += new EventHandler(mainControl_SelectionChanged);
            m_MainControl.ItemActivated += new EventHandler(mainControl_ItemActivated);

            labelTemplateState = new Label();
            labelTemplateState.Name = "labelTemplateState";
            labelTemplateState.Location = new Point(12, 232);
            labelTemplateState.Size = new Size(476, 18);
            labelTemplateState.ForeColor = Color.Firebrick;
            labelTemplateState.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            groupBoxModules = new GroupBox();
            groupBoxModules.Name = "groupBoxModules";
            groupBoxModules.Text = "Modules the method will use";
            groupBoxModules.Location = new Point(12, 252);
            groupBoxModules.Size = new Size(476, 136);
            groupBoxModules.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            moduleSelectionCtrl = new ModuleSelectionCtrl();
            moduleSelectionCtrl.Name = "moduleSelectionCtrl";
            moduleSelectionCtrl.Dock = DockStyle.Fill;
            groupBoxModules.Controls.Add(moduleSelectionCtrl);

            this.Controls.Add(m_MainControl);
            this.Controls.Add(labelTemplateState);
            this.Controls.Add(groupBoxModules);
            this.Controls.Add(DialogButtonBar.Create(this, out buttonOK, out buttonCancel));
            buttonOK.DialogResult = DialogResult.OK;
            DialogButtonBar.SetDialogStyle(this, "Load Template");
            this.Name = "LoadTemplateDialog";
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// The templates of a mode: the standard ones and, unless IsStandardTemplateOnly, the user's
    /// own. For the modes Undefined and None it lists the templates of every mode.
    /// </summary>
    public class TemplateListCtrl : UserControl
    {
        private ListView listViewTemplates;
        private bool m_IsStandardTemplateOnly = false;
        private eWorkingMode m_Mode = eWorkingMode.Undefined;
        /// <summary>
        /// This stays false until the first Fill, so changing IsStandardTemplateOnly before then
        /// only stores the flag instead of filling the list for the Undefined mode.
        /// </summary>
        private bool m_IsFilled = false;

        public TemplateListCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Occurs when another template (or none) is selected.
        /// </summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Occurs when a template is double-clicked.
        /// </summary>
        public event EventHandler ItemActivated;

        public bool IsStandardTemplateOnly
        {
            set
            {
                if (m_IsStandardTemplateOnly != value)
                {
                    m_IsStandardTemplateOnly = value;
                    if (m_IsFilled)
                    {
                        Fill(m_Mode);
                    }
                }
            }
        }

        /// <summary>
        /// The full path of the selected template, or "" when none is selected.
        /// </summary>
        public string GetData()
        {
            if (listViewTemplates.SelectedItems.Count == 0)
            {
                return "";
            }
            // Tag holds the file set in AddTemplates. MultiSelect is off, so the first selected
            // item is the only one.
            return (string)listViewTemplates.SelectedItems[0].Tag;
        }

        public void Fill(eWorkingMode mode)
        {
            m_Mode = mode;
            m_IsFilled = true;
            List<string> modeNames = new List<string>();
            // Enum.GetValues includes every member, Undefined and None among them, so their
            // folders are searched too.
            if (mode == eWorkingMode.Undefined || mode == eWorkingMode.None)
            {
                foreach (eWorkingMode any in Enum.GetValues(typeof(eWorkingMode)))
                {
                    modeNames.Add(any.ToString());
                }
            }
            else
            {
                modeNames.Add(mode.ToString());
            }

            listViewTemplates.BeginUpdate();
            listViewTemplates.Items.Clear();
            foreach (string modeName in modeNames)
            {
                // Items are grouped by mode in the order of modeNames, with standard templates
                // before user ones within each mode.
                AddTemplates(SaveTemplateDialog.GetStandardTemplateFolder(modeName), modeName, "Standard");
                if (!m_IsStandardTemplateOnly)
                {
                    AddTemplates(SaveTemplateDialog.GetUserTemplateFolder(modeName), modeName, "User");
                }
            }
            listViewTemplates.EndUpdate();
            // The event is raised explicitly so listeners see the now-empty selection after a
            // refill.
            OnSelectionChanged();
        }

        public void SelectFirst()
        {
            // An empty list leaves nothing selected, and GetData keeps returning an empty string.
            if (listViewTemplates.Items.Count > 0)
            {
                listViewTemplates.Items[0].Selected = true;
                listViewTemplates.Items[0].Focused = true;
            }
        }

        private void AddTemplates(string folder, string modeName, string source)
        {
            // The mode name is parsed back to the enum to get its caption. The round trip works
            // because every name came from eWorkingMode.ToString().
            string modeText = EnumToStringUtility.EnumToString((eWorkingMode)Enum.Parse(typeof(eWorkingMode), modeName));
            foreach (string file in SaveTemplateDialog.GetTemplateFiles(folder))
            {
                ListViewItem item = new ListViewItem(Path.GetFileNameWithoutExtension(file));
                item.SubItems.Add(modeText);
                item.SubItems.Add(source);
                item.Tag = file;
                listViewTemplates.Items.Add(item);
            }
        }

        private void OnSelectionChanged()
        {
            EventHandler handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void listViewTemplates_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnSelectionChanged();
        }

        private void listViewTemplates_DoubleClick(object sender, EventArgs e)
        {
            EventHandler handler = ItemActivated;
            // A double-click that leaves nothing selected raises no ItemActivated, so
            // LoadTemplateDialog is never accepted by double-click without a file chosen.
            if (handler != null && listViewTemplates.SelectedItems.Count > 0)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            listViewTemplates = new ListView();
            listViewTemplates.Name = "listViewTemplates";
            listViewTemplates.Dock = DockStyle.Fill;
            listViewTemplates.View = View.Details;
            listViewTemplates.FullRowSelect = true;
            listViewTemplates.MultiSelect = false;
            listViewTemplates.HideSelection = false;
            listViewTemplates.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listViewTemplates.Columns.Add("Template", 240);
            listViewTemplates.Columns.Add("Mode", 120);
            listViewTemplates.Columns.Add("Kind", 90);
            listViewTemplates.SelectedIndexChanged += new EventHandler(listViewTemplates_SelectedIndexChanged);
            listViewTemplates.DoubleClick += new EventHandler(listViewTemplates_DoubleClick);
            this.Controls.Add(listViewTemplates);
            this.Name = "TemplateListCtrl";
            this.Size = new Size(476, 216);
            this.ResumeLayout(false);
        }
    }
}
