using Brimerel.TriPlusII.DataObjects;

namespace Brimerel.TriPlusII.Controls
{
    /// <summary>
    /// The values of an offline syringe wash. The wash is meant for the syringe the instrument
    /// has installed, so that syringe becomes the method's syringe.
    /// </summary>
    public class SyringeWashPage : ValuePage
    {
        public SyringeWashPage()
            : base("OfflineWashes")
        {
        }

        public override void GetData(ref TriPlusIIMethodData data)
        {
            base.GetData(ref data);
            if (data.InstrumentObjects != null && data.InstrumentObjects.GetModules(ModuleData.Syringe).Count > 0)
            {
                data.MethodObjects.Syringe_Module = (ModuleData)data.InstrumentObjects.GetModules(ModuleData.Syringe)[0].Clone();
            }
        }
    }
}
