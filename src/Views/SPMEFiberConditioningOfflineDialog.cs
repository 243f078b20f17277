namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// The values of an offline fiber conditioning.
    /// </summary>
    public class SPMEFiberConditioningOfflineDialog : ValueDialog
    {
        public SPMEFiberConditioningOfflineDialog()
            : base("OfflineFiberConditioning", "Fiber Conditioning")
        {
            this.Name = "SPMEFiberConditioningOfflineDialog";
        }
    }
}
