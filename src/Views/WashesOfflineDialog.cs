using Brimerel.TriPlusII.Controls;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// The values of an offline syringe wash.
    /// </summary>
    public class WashesOfflineDialog : ValueDialog
    {
        public WashesOfflineDialog()
            : base(new SyringeWashPage(), "Syringe Wash")
        {
            this.Name = "WashesOfflineDialog";
        }
    }
}
