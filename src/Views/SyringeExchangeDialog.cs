/*
 * Guides a syringe exchange. SetData reads the installed syringe, shows it, and fills the
 * new-syringe fields from it. GetData builds a ModuleData from those fields and returns its
 * serialized text as UTF-8. Pressing Exchange Done in SyringeExchangeCtrl, which is also the
 * dialog's accept button, raises Finishing. The dialog handles Finishing by requiring an ID. If it
 * is not cancelled, the control sets HasFinished and the form's DialogResult to OK. SetData calls
 * Reset first, so HasFinished starts false each time the dialog is filled.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Guides a syringe exchange: shows the installed syringe, takes the new one, and closes
    /// with OK once the user reports the exchange done (MainControl.HasFinished). The syringes
    /// are the UTF-8 XML of a ModuleData.
    /// </summary>
    public class SyringeExchangeDialog : Form
    {
        /// <summary>
        /// The volume combo box lists these in this order, and SetData maps a capacity to its index
        /// here.
        /// </summary>
        private static readonly int[] Volumes = { 10, 100, 250, 1000, 2500, 5000 };

        private GroupBox groupBoxInstalled;
        private Label labelInstalled;
        private GroupBox groupBoxNew;
        private TextBox textBoxID;
        private ComboBox comboBoxVolume;
        private ComboBox comboBoxType;
        private SyringeExchangeCtrl m_MainControl;
        private Button buttonCancel;

        public SyringeExchangeDialog()
        {
            InitializeComponent();
        }

        public string Title
        {
            set { this.Text = string.IsNullOrEmpty(value) ? "Syringe Exchange" : value; }
        }

        /// <summary>
        /// The control whose HasFinished tells that the exchange was done.
        /// </summary>
        public SyringeExchangeCtrl MainControl
        {
            get { return m_MainControl; }
        }

        /// <summary>
        /// Shows the installed syringe and offers it as the new one; resets HasFinished.
        /// </summary>
        public void SetData(byte[] syringe)
        {
            m_MainControl.Reset();
            // The as cast gives null when the document read is not a ModuleData, and the fields
            // then take their defaults.
            ModuleData installed = TrayConfigurationDialog.ReadDocument(typeof(ModuleData), syringe) as ModuleData;
            if (installed == null)
            {
                labelInstalled.Text = "None";
                textBoxID.Text = "";
                // The items are boxed ints, so this selects the entry equal to 100.
                comboBoxVolume.SelectedItem = 100;
                comboBoxType.SelectedItem = eSyringeType.Liquid;
                return;
            }
            labelInstalled.Text = "ID: " + installed.ID + Environment.NewLine +
                "Volume: " + installed.Capacity.ToString(CultureInfo.CurrentCulture) + " µL" + Environment.NewLine +
                "Type: " + installed.Type.ToString();
            textBoxID.Text = installed.ID;
            // A capacity not in Volumes, such as 500, gives index -1, and the first entry, 10 µL,
            // is offered instead.
            int index = Array.IndexOf(Volumes, installed.Capacity);
            comboBoxVolume.SelectedIndex = index >= 0 ? index : 0;
            comboBoxType.SelectedItem = installed.Type;
        }

        /// <summary>
        /// The new syringe.
        /// </summary>
        public byte[] GetData()
        {
            ModuleData syringe = new ModuleData();
            syringe.ID = textBoxID.Text.Trim();
            syringe.Kind = ModuleData.Syringe;
            // The unboxing cast holds because the combo box contains only ints; with nothing
            // selected the capacity is 0.
            syringe.Capacity = comboBoxVolume.SelectedItem != null ? (int)comboBoxVolume.SelectedItem : 0;
            syringe.Type = comboBoxType.SelectedItem != null ? (eSyringeType)comboBoxType.SelectedItem : eSyringeType.Liquid;
            return Encoding.UTF8.GetBytes(syringe.Serialize());
        }

        private void mainControl_Finishing(object sender, CancelEventArgs e)
        {
            // A blank or whitespace-only ID cancels Finishing, so the dialog stays open with the
            // ID box focused.
            if (textBoxID.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Enter the ID of the new syringe.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                textBoxID.Focus();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Builds a row caption in a fixed column 90 wide at the left; the fields of each row start
        /// at 106.
        /// </summary>
        private static Label NewLabel(string text, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(12, top);
            label.Size = new Size(90, 21);
            label.TextAlign = ContentAlignment.MiddleLeft;
            return label;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(380, 370);

            groupBoxInstalled = new GroupBox();
            groupBoxInstalled.Name = "groupBoxInstalled";
            groupBoxInstalled.Text = "Installed syringe";
            groupBoxInstalled.Location = new Point(12, 12);
            groupBoxInstalled.Size = new Size(356, 82);
            labelInstalled = new Label();
            labelInstalled.Name = "labelInstalled";
            labelInstalled.Location = new Point(12, 20);
            labelInstalled.Size = new Size(332, 56);
            groupBoxInstalled.Controls.Add(labelInstalled);

            groupBoxNew = new GroupBox();
            groupBoxNew.Name = "groupBoxNew";
            groupBoxNew.Text = "New syringe";
            groupBoxNew.Location = new Point(12, 102);
            groupBoxNew.Size = new Size(356, 112);
            textBoxID = new TextBox();
            textBoxID.Name = "textBoxID";
            textBoxID.Location = new Point(106, 20);
            textBoxID.Size = new Size(236, 21);
            comboBoxVolume = new ComboBox();
            comboBoxVolume.Name = "comboBoxVolume";
            comboBoxVolume.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxVolume.Location = new Point(106, 50);
            comboBoxVolume.Size = new Size(100, 21);
            foreach (int volume in Volumes)
            {
                comboBoxVolume.Items.Add(volume);
            }
            Label labelUnit = NewLabel("µL", 50);
            labelUnit.Left = 212;
            comboBoxType = new ComboBox();
            comboBoxType.Name = "comboBoxType";
            comboBoxType.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxType.Location = new Point(106, 80);
            comboBoxType.Size = new Size(140, 21);
            foreach (eSyringeType type in Enum.GetValues(typeof(eSyringeType)))
            {
                comboBoxType.Items.Add(type);
            }
            groupBoxNew.Controls.Add(NewLabel("ID:", 20));
            groupBoxNew.Controls.Add(textBoxID);
            groupBoxNew.Controls.Add(NewLabel("Volume:", 50));
            groupBoxNew.Controls.Add(comboBoxVolume);
            groupBoxNew.Controls.Add(labelUnit);
            groupBoxNew.Controls.Add(NewLabel("Type:", 80));
            groupBoxNew.Controls.Add(comboBoxType);

            m_MainControl = new SyringeExchangeCtrl();
            m_MainControl.Name = "mainControl";
            m_MainControl.Location = new Point(12, 222);
            m_MainControl.Size = new Size(356, 100);
            m_MainControl.Finishing += new CancelEventHandler(mainControl_Finishing);

            buttonCancel = DialogButtonBar.NewButton("buttonCancel", "Cancel", 288);
            buttonCancel.Location = new Point(288, 334);
            buttonCancel.DialogResult = DialogResult.Cancel;

            this.Controls.Add(groupBoxInstalled);
            this.Controls.Add(groupBoxNew);
            this.Controls.Add(m_MainControl);
            this.Controls.Add(buttonCancel);
            this.AcceptButton = m_MainControl.ExchangeDoneButton;
            this.CancelButton = buttonCancel;
            DialogButtonBar.SetDialogStyle(this, "Syringe Exchange");
            this.Name = "SyringeExchangeDialog";
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// The step the user takes at the instrument: exchange the syringe, then press Exchange Done.
    /// </summary>
    public class SyringeExchangeCtrl : UserControl
    {
        private Label labelInstructions;
        private Button buttonDone;

        public SyringeExchangeCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Occurs when Exchange Done is pressed; cancelling it keeps the dialog open.
        /// </summary>
        public event CancelEventHandler Finishing;

        /// <summary>
        /// True once the user has reported the exchange done.
        /// </summary>
        public bool HasFinished { get; private set; }

        /// <summary>
        /// Internal so the dialog can make this button its AcceptButton.
        /// </summary>
        internal Button ExchangeDoneButton
        {
            get { return buttonDone; }
        }

        internal void Reset()
        {
            HasFinished = false;
        }

        private void buttonDone_Click(object sender, EventArgs e)
        {
            CancelEventArgs args = new CancelEventArgs();
            // The event is read once into a local, so the null check and the call use the same
            // delegate.
            CancelEventHandler handler = Finishing;
            if (handler != null)
            {
                handler(this, args);
            }
            // A handler that cancels leaves HasFinished unchanged and the form open.
            if (args.Cancel)
            {
                return;
            }
            HasFinished = true;
            // When the control is not on a form, only HasFinished is set.
            Form form = FindForm();
            if (form != null)
            {
                // Setting DialogResult on a modal form closes it with OK.
                form.DialogResult = DialogResult.OK;
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            labelInstructions = new Label();
            labelInstructions.Name = "labelInstructions";
            labelInstructions.Text = "Exchange the syringe on the instrument and enter the new one above. " +
                "Press Exchange Done when the new syringe is installed.";
            labelInstructions.Location = new Point(0, 0);
            labelInstructions.Size = new Size(356, 60);

            buttonDone = new Button();
            buttonDone.Name = "buttonDone";
            buttonDone.Text = "Exchange Done";
            buttonDone.Location = new Point(0, 66);
            buttonDone.Size = new Size(120, 25);
            buttonDone.UseVisualStyleBackColor = true;
            buttonDone.Click += new EventHandler(buttonDone_Click);

            this.Controls.Add(labelInstructions);
            this.Controls.Add(buttonDone);
            this.Name = "SyringeExchangeCtrl";
            this.Size = new Size(356, 100);
            this.ResumeLayout(false);
        }
    }
}
