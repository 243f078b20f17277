namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// The vial whose barcode is read offline, and the tool that reads it.
    /// </summary>
    public class BarcodeVialDialog : ValueDialog
    {
        public BarcodeVialDialog()
            : base("OfflineBarcode", "Read Barcode")
        {
            this.Name = "BarcodeVialDialog";
        }
    }
}
