/*
 * A modal dialog whose only content is a module selection control filling the area above the
 * shared button bar; OK closes it with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;
using Brimerel.TriPlusII.Controls;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Chooses the modules a method uses among the ones the instrument reports.
    /// </summary>
    public class EditSamplerModuleDialog : Form
    {
        /// <summary>
        /// The control is created with the dialog, so MainControl can be used before and after
        /// InitializeComponent runs.
        /// </summary>
        private readonly ModuleSelectionCtrl m_MainControl = new ModuleSelectionCtrl();
        private Button buttonOK;
        private Button buttonCancel;

        public EditSamplerModuleDialog()
        {
            InitializeComponent();
        }

        public ModuleSelectionCtrl MainControl
        {
            get { return m_MainControl; }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(470, 120 + DialogButtonBar.Height);
            m_MainControl.Name = "mainControl";
            m_MainControl.Dock = DockStyle.Fill;
            this.Controls.Add(m_MainControl);
            this.Controls.Add(DialogButtonBar.Create(this, out buttonOK, out buttonCancel));
            buttonOK.DialogResult = DialogResult.OK;
            DialogButtonBar.SetDialogStyle(this, "Sampler Modules");
            this.Name = "EditSamplerModuleDialog";
            this.ResumeLayout(false);
        }
    }
}
