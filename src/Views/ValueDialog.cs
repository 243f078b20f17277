using System;
using System.Drawing;
using System.Windows.Forms;
using Brimerel.TriPlusII.Controls;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// A dialog that edits the values of one page of the settings file (section "Page_" + page
    /// ID) above OK and Cancel. OK closes the dialog only when the values are valid.
    /// </summary>
    public class ValueDialog : Form
    {
        private readonly MethodBaseCtrl m_MainControl;
        private Button buttonOK;
        private Button buttonCancel;

        public ValueDialog(string pageID, string title)
            : this(new ValuePage(pageID), title)
        {
        }

        protected ValueDialog(MethodBaseCtrl mainControl, string title)
        {
            m_MainControl = mainControl;
            InitializeComponent(title);
        }

        /// <summary>
        /// The page that shows and edits the values.
        /// </summary>
        public MethodBaseCtrl MainControl
        {
            get { return m_MainControl; }
        }

        /// <summary>
        /// Fits the dialog to the rows the page has built by now (on its first SetData).
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            int right = 0;
            int bottom = 0;
            foreach (Control control in m_MainControl.Controls)
            {
                right = Math.Max(right, control.Right);
                bottom = Math.Max(bottom, control.Bottom);
            }
            if (right > 0)
            {
                this.ClientSize = new Size(Math.Max(360, right + 12), bottom + 12 + DialogButtonBar.Height);
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The page tells the user why it refuses a value.
            string msg = "";
            if (!m_MainControl.ValidateUI(false, ref msg))
            {
                return;
            }
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent(string title)
        {
            this.SuspendLayout();
            this.ClientSize = new Size(460, 200);
            m_MainControl.Name = "mainControl";
            m_MainControl.Dock = DockStyle.Fill;
            this.Controls.Add(m_MainControl);
            this.Controls.Add(DialogButtonBar.Create(this, out buttonOK, out buttonCancel));
            buttonOK.Click += new EventHandler(buttonOK_Click);
            DialogButtonBar.SetDialogStyle(this, title);
            this.Name = "ValueDialog";
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// The OK and Cancel bar at the bottom of the plug-in's dialogs, and their common style.
    /// </summary>
    internal static class DialogButtonBar
    {
        public const int Height = 44;

        /// <summary>
        /// A bar docked at the bottom of the form, with OK and Cancel at its right. Cancel closes
        /// with DialogResult.Cancel; OK has no DialogResult, so the form decides in its Click
        /// handler (or sets okButton.DialogResult itself). The form's ClientSize should be set
        /// first.
        /// </summary>
        public static Panel Create(Form form, out Button okButton, out Button cancelButton)
        {
            Panel panel = new Panel();
            panel.Name = "panelButtons";
            panel.Dock = DockStyle.Bottom;
            panel.Size = new Size(form.ClientSize.Width, Height);

            cancelButton = NewButton("buttonCancel", "Cancel", panel.Width - 92);
            cancelButton.DialogResult = DialogResult.Cancel;
            okButton = NewButton("buttonOK", "OK", panel.Width - 178);
            panel.Controls.Add(okButton);
            panel.Controls.Add(cancelButton);

            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;
            return panel;
        }

        public static Button NewButton(string name, string text, int left)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Location = new Point(left, 10);
            button.Size = new Size(80, 25);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.UseVisualStyleBackColor = true;
            return button;
        }

        /// <summary>
        /// A fixed-size dialog without minimize and maximize boxes, out of the taskbar.
        /// </summary>
        public static void SetDialogStyle(Form form, string title)
        {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
        }
    }
}
