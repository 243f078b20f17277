/*
 * Lists five sampling modes by their display captions, with the first one selected. On Create it
 * raises the editor's "NewMethod" event, carrying the chosen mode's enum name as its data. A
 * failure while raising the event is only logged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Controls
{
    /// <summary>
    /// The page of a method that has no working mode yet: the user picks one of the sampling
    /// modes and creates the method, which the view then rebuilds in that mode.
    /// </summary>
    public class ModeSelectionPage : MethodBaseCtrl
    {
        /// <summary>
        /// The order here is the list order; the first entry is both the default and the fallback.
        /// </summary>
        private static readonly eWorkingMode[] Modes = new eWorkingMode[]
        {
            eWorkingMode.Syringe,
            eWorkingMode.Headspace,
            eWorkingMode.Fiber,
            eWorkingMode.SPMEarrow,
            eWorkingMode.IT_EX
        };

        /// <summary>
        /// One entry of the list: the mode and its caption.
        /// </summary>
        private class ModeItem
        {
            public eWorkingMode Mode;
            public string Text;

            public override string ToString()
            {
                return Text;
            }
        }

        private Label labelMode;
        private ComboBox comboBoxMode;
        private Button buttonCreate;

        public ModeSelectionPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The mode chosen in the list.
        /// </summary>
        public eWorkingMode SelectedMode
        {
            get
            {
                ModeItem item = comboBoxMode.SelectedItem as ModeItem;
                return item != null ? item.Mode : Modes[0];
            }
        }

        private void buttonCreate_Click(object sender, EventArgs e)
        {
            try
            {
                // The data is the enum name, such as "Headspace", not the caption shown in the
                // list.
                RaiseEditorEvent(eEventType.SENT_TO_VIEW, "NewMethod", SelectedMode.ToString());
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            labelMode = new Label();
            labelMode.Name = "labelMode";
            labelMode.Text = "Working mode of the new method:";
            labelMode.Location = new Point(12, 12);
            labelMode.Size = new Size(200, 21);
            labelMode.TextAlign = ContentAlignment.MiddleLeft;

            comboBoxMode = new ComboBox();
            comboBoxMode.Name = "comboBoxMode";
            comboBoxMode.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxMode.Location = new Point(218, 12);
            comboBoxMode.Size = new Size(200, 21);
            foreach (eWorkingMode mode in Modes)
            {
                comboBoxMode.Items.Add(new ModeItem { Mode = mode, Text = EnumToStringUtility.EnumToString(mode) });
            }
            comboBoxMode.SelectedIndex = 0;

            buttonCreate = new Button();
            buttonCreate.Name = "buttonCreate";
            buttonCreate.Text = "Create Method";
            buttonCreate.Location = new Point(218, 48);
            buttonCreate.Size = new Size(130, 25);
            buttonCreate.Click += new EventHandler(buttonCreate_Click);

            this.Controls.Add(labelMode);
            this.Controls.Add(comboBoxMode);
            this.Controls.Add(buttonCreate);
            this.AutoScroll = true;
            this.Name = "ModeSelectionPage";
            this.Size = new Size(500, 300);
            this.ResumeLayout(false);
        }
    }
}
