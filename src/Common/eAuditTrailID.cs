namespace Brimerel.TriPlusII.Common
{
    /// <summary>
    /// How a save is audited. Invalid refuses the save.
    /// </summary>
    public enum eAuditTrailID
    {
        None,
        Invalid,
        SaveMethodAs,
        SaveMethodAsWithDialog
    }
}
