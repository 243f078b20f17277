namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// The values of an offline ITEX trap conditioning.
    /// </summary>
    public class ITEXConditioningDialog : ValueDialog
    {
        public ITEXConditioningDialog()
            : base("OfflineITEXConditioning", "ITEX Conditioning")
        {
            this.Name = "ITEXConditioningDialog";
        }
    }
}
