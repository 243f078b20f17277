/*
 * Shows a small spinner of twelve spokes that turns while the form is visible. The timer runs only
 * while the form is shown. On each tick it moves m_Step to the next spoke and repaints only the
 * spinner square. OnPaint draws the spoke at m_Step fully opaque, and each spoke further back is
 * fainter.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// A small borderless window with a turning spinner, shown while the plug-in waits for the
    /// instrument.
    /// </summary>
    public class SpinningProgressForm : Form
    {
        private const int SpokeCount = 12;
        private static readonly Rectangle SpinnerBounds = new Rectangle(14, 14, 36, 36);

        private Label labelWait;
        private Timer timerSpin;
        /// <summary>
        /// The index of the leading spoke, from 0 to SpokeCount - 1.
        /// </summary>
        private int m_Step = 0;

        public SpinningProgressForm()
        {
            InitializeComponent();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Stopping the timer when hidden ends the repaints until the form is shown again.
            timerSpin.Enabled = this.Visible;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen border = new Pen(SystemColors.ControlDark))
            {
                graphics.DrawRectangle(border, 0, 0, this.ClientSize.Width - 1, this.ClientSize.Height - 1);
            }

            // The spokes fade behind the leading one, which moves one place per tick.
            float centerX = SpinnerBounds.Left + SpinnerBounds.Width / 2f;
            float centerY = SpinnerBounds.Top + SpinnerBounds.Height / 2f;
            float outer = SpinnerBounds.Width / 2f;
            float inner = outer / 2f;
            for (int i = 0; i < SpokeCount; i++)
            {
                // Adding SpokeCount keeps the left operand of % from going negative. Example with
                // m_Step 3: spoke 3 has age 0 and alpha 255, spoke 2 has age 1 and alpha 255 - 200
                // / 12 = 239, and spoke 4 has age 11 and alpha 255 - 2200 / 12 = 72.
                int age = (m_Step - i + SpokeCount) % SpokeCount;
                int alpha = 255 - age * 200 / SpokeCount;
                // Spokes are 30 degrees apart; y grows downward, so a rising angle runs clockwise
                // on screen.
                double angle = 2 * Math.PI * i / SpokeCount;
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);
                using (Pen spoke = new Pen(Color.FromArgb(alpha, SystemColors.Highlight), 3f))
                {
                    spoke.StartCap = LineCap.Round;
                    spoke.EndCap = LineCap.Round;
                    graphics.DrawLine(spoke, centerX + inner * cos, centerY + inner * sin, centerX + outer * cos, centerY + outer * sin);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timerSpin.Dispose();
            }
            base.Dispose(disposing);
        }

        private void timerSpin_Tick(object sender, EventArgs e)
        {
            m_Step = (m_Step + 1) % SpokeCount;
            // Only the spinner square is repainted, not the label.
            Invalidate(SpinnerBounds);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            labelWait = new Label();
            labelWait.Name = "labelWait";
            labelWait.Text = "Please wait...";
            labelWait.TextAlign = ContentAlignment.MiddleLeft;
            labelWait.Location = new Point(62, 14);
            labelWait.Size = new Size(140, 36);

            timerSpin = new Timer();
            timerSpin.Interval = 100;
            timerSpin.Tick += new EventHandler(timerSpin_Tick);

            this.Controls.Add(labelWait);
            this.ClientSize = new Size(214, 64);
            this.FormBorderStyle = FormBorderStyle.None;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = SystemColors.Window;
            this.DoubleBuffered = true;
            this.Name = "SpinningProgressForm";
            this.Text = "Please wait...";
            this.ResumeLayout(false);
        }
    }
}
