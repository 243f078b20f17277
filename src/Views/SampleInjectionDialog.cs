namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Chooses the vials of an offline injection.
    /// </summary>
    public class SampleInjectionDialog : SampleSelectionDialog
    {
        public SampleInjectionDialog()
        {
            this.Name = "SampleInjectionDialog";
            this.Text = "Inject";
        }

        /// <summary>
        /// The device name; the caption is "device - Inject".
        /// </summary>
        public string DeviceName
        {
            set { this.Text = string.IsNullOrEmpty(value) ? "Inject" : value + " - Inject"; }
        }
    }
}
