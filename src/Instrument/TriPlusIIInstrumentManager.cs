namespace Brimerel.TriPlusII.Instrument
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using Brimerel.TriPlusII.DataObjects;
    using Brimerel.TriPlusII.Utilities;

    /// <summary>
    /// Talks to the instrument directly over TCP/IP. Used to check that an instrument answers
    /// at an address when the virtual instrument service cannot do the check itself.
    /// </summary>
    public class TriPlusIIInstrumentManager
    {
        private const int ConnectTimeoutMilliseconds = 2000;

        public AppEnvironment AppEnvironment { get; set; }

        public int TriPlusType { get; set; }

        public void Startup()
        {
            Log("TriPlusIIInstrumentManager:Startup - TriPlusType " + TriPlusType);
        }

        /// <summary>
        /// True when a TCP connection to address:port is made within the timeout. The model is
        /// only logged.
        /// </summary>
        public bool CheckAvailability(IPAddress address, int port, string model)
        {
            Log("TriPlusIIInstrumentManager:CheckAvailability - " + address + ":" + port + " model " + model);
            if (address == null)
            {
                return false;
            }
            try
            {
                using (TcpClient client = new TcpClient(address.AddressFamily))
                {
                    IAsyncResult pending = client.BeginConnect(address, port, null, null);
                    if (!pending.AsyncWaitHandle.WaitOne(ConnectTimeoutMilliseconds))
                    {
                        Log("TriPlusIIInstrumentManager:CheckAvailability - timed out");
                        return false;
                    }
                    client.EndConnect(pending);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log("TriPlusIIInstrumentManager:CheckAvailability - " + ex.Message);
                return false;
            }
        }

        public void Shutdown()
        {
            Log("TriPlusIIInstrumentManager:Shutdown");
        }

        private void Log(string message)
        {
            string prefix = AppEnvironment == null ? "" : "InstID:" + AppEnvironment.InstID + " ViewID:" + AppEnvironment.ViewID + " ";
            LogUtility.LogMessage(prefix + message);
        }
    }
}
