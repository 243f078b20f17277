using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Asks for the comment that goes with a save into the audit trail. MainControl.Text is the
    /// comment; it is cleared each time the dialog is shown.
    /// </summary>
    public class AuditCommentDialog : Form
    {
        private Label labelComment;
        private TextBox textBoxComment;
        private Button buttonOK;
        private Button buttonCancel;

        public AuditCommentDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The device name, shown as the caption.
        /// </summary>
        public string DeviceName
        {
            set { this.Text = string.IsNullOrEmpty(value) ? "Audit Trail" : value; }
        }

        /// <summary>
        /// The multi-line box whose Text is the comment.
        /// </summary>
        public TextBox MainControl
        {
            get { return textBoxComment; }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (this.Visible)
            {
                textBoxComment.Text = "";
                textBoxComment.Focus();
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(400, 170 + DialogButtonBar.Height);

            labelComment = new Label();
            labelComment.Name = "labelComment";
            labelComment.Text = "Comment for the audit trail:";
            labelComment.Location = new Point(12, 12);
            labelComment.Size = new Size(376, 18);

            textBoxComment = new TextBox();
            textBoxComment.Name = "textBoxComment";
            textBoxComment.Multiline = true;
            textBoxComment.AcceptsReturn = true;
            textBoxComment.ScrollBars = ScrollBars.Vertical;
            textBoxComment.Location = new Point(12, 34);
            textBoxComment.Size = new Size(376, 130);
            textBoxComment.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.Controls.Add(labelComment);
            this.Controls.Add(textBoxComment);
            this.Controls.Add(DialogButtonBar.Create(this, out buttonOK, out buttonCancel));
            buttonOK.DialogResult = DialogResult.OK;
            DialogButtonBar.SetDialogStyle(this, "Audit Trail");
            this.Name = "AuditCommentDialog";
            this.ResumeLayout(false);
        }
    }
}
