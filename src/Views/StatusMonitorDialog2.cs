/*
 * Shows the status of a VirtualInstrumentManager in rows of caption and value labels and reads it
 * again on a WinForms timer. Initialize reads the status once and starts the timer, and each tick
 * calls RefreshStatus, which writes seven values through ShowValues. Shutdown stops the timer, and
 * closing the form calls it. The caption is rebuilt from DeviceName and the instance ID of
 * AppEnvironment whenever either of them is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Managers;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Shows the instrument's status and reads it again every second while it is initialized.
    /// Set the properties, call Initialize, then show it; closing it calls Shutdown.
    /// </summary>
    public class StatusMonitorDialog2 : Form
    {
        private const int RefreshInterval = 1000;
        /// <summary>
        /// The order must match the values in ShowValues; index 3, Last error, is the one
        /// ShowValues colours.
        /// </summary>
        private static readonly string[] Captions = { "Status:", "Instrument alive:", "Status message:", "Last error:", "In sequence run:", "Running batch:", "Updated:" };

        /// <summary>
        /// One value label per caption, created in InitializeComponent next to its caption.
        /// </summary>
        private readonly Label[] m_Values = new Label[Captions.Length];
        private Button buttonClose;
        private Timer timerRefresh;
        private AppEnvironment m_AppEnvironment = new AppEnvironment();
        private string m_DeviceName = "";
        private bool m_IsInit = false;
        /// <summary>
        /// True while RefreshStatus runs, so a second call that comes in during it returns at once.
        /// </summary>
        private bool m_IsRefreshing = false;

        public StatusMonitorDialog2()
        {
            InitializeComponent();
        }

        public AppEnvironment AppEnvironment
        {
            get { return m_AppEnvironment; }
            set
            {
                // Null becomes a new AppEnvironment, so UpdateCaption can read InstanceID without
                // a null check.
                m_AppEnvironment = value ?? new AppEnvironment();
                UpdateCaption();
            }
        }

        /// <summary>
        /// The source of the status; without one the dialog shows that none is available.
        /// </summary>
        public VirtualInstrumentManager VirtualInstrumentManager { get; set; }

        public string ParentID { get; set; }

        public bool IsSingleton { get; set; }

        /// <summary>
        /// The device name in the caption; instances numbered 2 and up get their number after it.
        /// </summary>
        public string DeviceName
        {
            get { return m_DeviceName; }
            set
            {
                m_DeviceName = value ?? "";
                UpdateCaption();
            }
        }

        /// <summary>
        /// True from Initialize until Shutdown, while the status is refreshed.
        /// </summary>
        public bool IsInit
        {
            get { return m_IsInit; }
        }

        /// <summary>
        /// Reads the status and starts refreshing it. Call it on the thread that shows the dialog.
        /// </summary>
        public void Initialize()
        {
            RefreshStatus();
            timerRefresh.Start();
            m_IsInit = true;
        }

        public void Shutdown()
        {
            timerRefresh.Stop();
            m_IsInit = false;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the timer so that no tick reads the status after the form has closed; the
            // timer itself is released only in Dispose.
            Shutdown();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timerRefresh.Dispose();
            }
            base.Dispose(disposing);
        }

        private void UpdateCaption()
        {
            string caption = m_DeviceName;
            // Example: DeviceName "GC" with instance ID 2 gives "GC (2) - Status Monitor", and
            // with ID 1 gives "GC - Status Monitor"; an empty name with ID 2 gives " (2) - Status
            // Monitor".
            if (m_AppEnvironment.InstanceID >= 2)
            {
                caption += " (" + m_AppEnvironment.InstanceID.ToString() + ")";
            }
            this.Text = caption.Length > 0 ? caption + " - Status Monitor" : "Status Monitor";
        }

        private void RefreshStatus()
        {
            // A slow server call can let the next tick in through a nested message loop.
            if (m_IsRefreshing)
            {
                return;
            }
            m_IsRefreshing = true;
            try
            {
                if (VirtualInstrumentManager == null)
                {
                    ShowValues("Not available", "", "", "", "", "");
                }
                else
                {
                    TriPlusIIStatusData status = VirtualInstrumentManager.TriPlusIIStatusData;
                    // The In sequence run row shows the negation of IsNotInSequenceRun.
                    ShowValues(EnumToStringUtility.EnumToString(status.VirInstStatus), YesNo(status.IsAlive), status.StatusMessage, status.LastError,
                        YesNo(!status.IsNotInSequenceRun), YesNo(status.IsRunningBatch));
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                // On any failure the row Status shows Unknown and the message row carries the
                // exception text; the Updated row still gets the current time.
                ShowValues("Unknown", "", "Cannot read the status: " + ex.Message, "", "", "");
            }
            finally
            {
                m_IsRefreshing = false;
            }
        }

        private void ShowValues(string status, string alive, string message, string lastError, string inSequenceRun, string runningBatch)
        {
            // The time is added as the seventh value, so the array matches Captions and m_Values
            // in length; a null value is shown as empty.
            string[] values = { status, alive, message, lastError, inSequenceRun, runningBatch, DateTime.Now.ToLongTimeString() };
            for (int i = 0; i < values.Length; i++)
            {
                m_Values[i].Text = values[i] ?? "";
            }
            // The Last error row turns red only while there is an error text, and turns back when
            // it is empty.
            m_Values[3].ForeColor = string.IsNullOrEmpty(lastError) ? SystemColors.ControlText : Color.Firebrick;
        }

        private static string YesNo(bool value)
        {
            return value ? "Yes" : "No";
        }

        private void timerRefresh_Tick(object sender, EventArgs e)
        {
            RefreshStatus();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            for (int i = 0; i < Captions.Length; i++)
            {
                Label caption = new Label();
                caption.Name = "labelCaption" + i.ToString();
                caption.Text = Captions[i];
                caption.Location = new Point(12, 12 + i * 26);
                caption.Size = new Size(110, 21);
                caption.TextAlign = ContentAlignment.MiddleLeft;
                this.Controls.Add(caption);

                m_Values[i] = new Label();
                m_Values[i].Name = "labelValue" + i.ToString();
                m_Values[i].Location = new Point(126, 12 + i * 26);
                m_Values[i].Size = new Size(290, 21);
                m_Values[i].TextAlign = ContentAlignment.MiddleLeft;
                m_Values[i].AutoEllipsis = true;
                this.Controls.Add(m_Values[i]);
            }

            buttonClose = new Button();
            buttonClose.Name = "buttonClose";
            buttonClose.Text = "Close";
            buttonClose.Size = new Size(80, 25);
            buttonClose.Location = new Point(336, 12 + Captions.Length * 26 + 8);
            buttonClose.DialogResult = DialogResult.Cancel;
            buttonClose.UseVisualStyleBackColor = true;
            buttonClose.Click += new EventHandler(buttonClose_Click);
            this.Controls.Add(buttonClose);

            timerRefresh = new Timer();
            timerRefresh.Interval = RefreshInterval;
            timerRefresh.Tick += new EventHandler(timerRefresh_Tick);

            this.AcceptButton = buttonClose;
            this.CancelButton = buttonClose;
            this.ClientSize = new Size(428, buttonClose.Bottom + 12);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StatusMonitorDialog2";
            this.Text = "Status Monitor";
            this.ResumeLayout(false);
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            // A modeless monitor does not close on its DialogResult.
            Close();
        }
    }
}
