/*
 * Holds the instrument server's status as GetInstStatus returns it. Before any status arrives, it
 * reads as not connected, not alive and not in a sequence run.
 */
using Brimerel.GCMS.Xcalibur;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// The instrument server's status.
    /// </summary>
    public class TriPlusIIStatusData
    {
        public VirInstStatus VirInstStatus { get; set; } = VirInstStatus.NotConnected;
        public bool IsAlive { get; set; }
        public bool IsNotInSequenceRun { get; set; } = true;
        public bool IsRunningBatch { get; set; }
        public string StatusMessage { get; set; } = "";
        public string LastError { get; set; } = "";
    }
}
