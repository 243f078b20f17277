using System;
using System.Drawing;
using System.Windows.Forms;
using Brimerel.TriPlusII.Definitions;

namespace Brimerel.TriPlusII.Controls
{
    /// <summary>
    /// The General page of the Syringe mode: its values, and a button that opens the dialog of
    /// the injection volume and speed.
    /// </summary>
    public class GeneralPage : ValuePage
    {
        private Button buttonInjectionSpeed;

        protected override void CreateControls()
        {
            base.CreateControls();

            buttonInjectionSpeed = new Button();
            buttonInjectionSpeed.Name = "buttonInjectionSpeed";
            buttonInjectionSpeed.Text = "Injection Volume and Speed...";
            buttonInjectionSpeed.Location = new Point(12, NextTop);
            buttonInjectionSpeed.Size = new Size(200, 25);
            buttonInjectionSpeed.Click += new EventHandler(buttonInjectionSpeed_Click);
            this.Controls.Add(buttonInjectionSpeed);
            NextTop += 33;
        }

        private void buttonInjectionSpeed_Click(object sender, EventArgs e)
        {
            RaiseEditorEvent(eEventType.SHOW_DIALOG, "ShowDialog_LVInjectionSpeed", null);
        }
    }
}
