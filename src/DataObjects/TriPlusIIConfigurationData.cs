/*
 * Holds the host's configuration of the autosampler: its type number, the instrument mode, and a
 * network endpoint whose address defaults to loopback.
 */
using System.Net;

namespace Brimerel.TriPlusII.DataObjects
{
    public enum eInstrumentMode
    {
        Genesis,
        Standard
    }

    /// <summary>
    /// The host's configuration of the autosampler.
    /// </summary>
    public class TriPlusIIConfigurationData
    {
        public int TriPlusType { get; set; }
        public eInstrumentMode InstrumentMode { get; set; }
        public IPAddress IPAddress { get; set; } = IPAddress.Loopback;
        public int TCPPort { get; set; }
    }
}
