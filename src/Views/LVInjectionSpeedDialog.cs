namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// The sample volume and injection speed of a liquid injection.
    /// </summary>
    public class LVInjectionSpeedDialog : ValueDialog
    {
        public LVInjectionSpeedDialog()
            : base("LVInjectionSpeed", "Injection Volume and Speed")
        {
            this.Name = "LVInjectionSpeedDialog";
        }
    }
}
