using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Asks for the name of a template of the method's mode, saved among the user's own
    /// templates. It also holds where templates are kept: the standard ones ship in the Data
    /// folder, the user's own are in the local application data, one folder per mode.
    /// </summary>
    public class SaveTemplateDialog : Form
    {
        public const string TemplateExtension = ".asm";
        private static readonly char[] ForbiddenNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        private Label labelName;
        private TextBox textBoxName;
        private Label labelExisting;
        private ListBox listBoxExisting;
        private Button buttonOK;
        private Button buttonCancel;
        private eWorkingMode m_Mode = eWorkingMode.Undefined;

        public SaveTemplateDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The folder of the standard templates of a mode, or their root when modeName is null.
        /// </summary>
        public static string GetStandardTemplateFolder(string modeName)
        {
            string root = Path.Combine(Path.Combine(GenericUtilities.StartupPath, "Data"), "Templates");
            return modeName == null ? root : Path.Combine(root, modeName);
        }

        /// <summary>
        /// The folder of the user's own templates of a mode, or their root when modeName is null.
        /// </summary>
        public static string GetUserTemplateFolder(string modeName)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimerel", "TriPlusII", "Templates");
            return modeName == null ? root : Path.Combine(root, modeName);
        }

        /// <summary>
        /// The template files of a folder, sorted by name; none when the folder does not exist.
        /// </summary>
        public static List<string> GetTemplateFiles(string folder)
        {
            List<string> files = new List<string>();
            try
            {
                if (Directory.Exists(folder))
                {
                    files.AddRange(Directory.GetFiles(folder, "*" + TemplateExtension));
                    files.Sort(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return files;
        }

        public string DeviceName
        {
            set { this.Text = string.IsNullOrEmpty(value) ? "Save Template" : value + " - Save Template"; }
        }

        /// <summary>
        /// Takes the method's mode, clears the name and lists the user's templates of that mode.
        /// </summary>
        public void Initialize(TriPlusIIMethodData method)
        {
            m_Mode = method != null ? method.WorkingMode : eWorkingMode.Undefined;
            textBoxName.Text = "";
            labelExisting.Text = "Your templates (" + EnumToStringUtility.EnumToString(m_Mode) + "):";
            listBoxExisting.BeginUpdate();
            listBoxExisting.Items.Clear();
            foreach (string file in GetTemplateFiles(GetUserTemplateFolder(m_Mode.ToString())))
            {
                listBoxExisting.Items.Add(Path.GetFileNameWithoutExtension(file));
            }
            listBoxExisting.EndUpdate();
        }

        /// <summary>
        /// The full path of the template: the user's folder of the mode, the name and ".asm".
        /// </summary>
        public string GetData()
        {
            return Path.Combine(GetUserTemplateFolder(m_Mode.ToString()), GetName() + TemplateExtension);
        }

        private string GetName()
        {
            string name = textBoxName.Text.Trim();
            if (name.EndsWith(TemplateExtension, StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - TemplateExtension.Length).TrimEnd();
            }
            return name;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            string name = GetName();
            string message = null;
            if (name.Length == 0)
            {
                message = "Enter a name for the template.";
            }
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(ForbiddenNameChars) >= 0 || name.Trim('.').Length == 0)
            {
                message = "A template name cannot contain any of these characters: \\ / : * ? \" < > |";
            }
            if (message != null)
            {
                MessageBox.Show(this, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                textBoxName.Focus();
                return;
            }
            if (File.Exists(GetData()) &&
                MessageBox.Show(this, "The template \"" + name + "\" exists already. Replace it?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            this.DialogResult = DialogResult.OK;
        }

        private void listBoxExisting_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBoxExisting.SelectedItem != null)
            {
                textBoxName.Text = listBoxExisting.SelectedItem.ToString();
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(360, 230 + DialogButtonBar.Height);

            labelName = new Label();
            labelName.Name = "labelName";
            labelName.Text = "Template name:";
            labelName.Location = new Point(12, 12);
            labelName.Size = new Size(336, 18);

            textBoxName = new TextBox();
            textBoxName.Name = "textBoxName";
            textBoxName.Location = new Point(12, 32);
            textBoxName.Size = new Size(336, 21);

            labelExisting = new Label();
            labelExisting.Name = "labelExisting";
            labelExisting.Text = "Your templates:";
            labelExisting.Location = new Point(12, 64);
            labelExisting.Size = new Size(336, 18);

            listBoxExisting = new ListBox();
            listBoxExisting.Name = "listBoxExisting";
            listBoxExisting.Location = new Point(12, 84);
            listBoxExisting.Size = new Size(336, 140);
            listBoxExisting.IntegralHeight = false;
            listBoxExisting.SelectedIndexChanged += new EventHandler(listBoxExisting_SelectedIndexChanged);

            this.Controls.Add(labelName);
            this.Controls.Add(textBoxName);
            this.Controls.Add(labelExisting);
            this.Controls.Add(listBoxExisting);
            this.Controls.Add(DialogButtonBar.Create(this, out buttonOK, out buttonCancel));
            buttonOK.Click += new EventHandler(buttonOK_Click);
            DialogButtonBar.SetDialogStyle(this, "Save Template");
            this.Name = "SaveTemplateDialog";
            this.ResumeLayout(false);
        }
    }
}
