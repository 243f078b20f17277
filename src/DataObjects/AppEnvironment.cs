namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// Where the host runs this plug-in: the instrument, the view and the instance number.
    /// </summary>
    public class AppEnvironment
    {
        public int InstID { get; set; }
        public int ViewID { get; set; }
        public int InstanceID { get; set; }
    }
}
