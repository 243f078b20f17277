/*
 * Implements the service contract by forwarding every call unchanged to the Service property.
 * Service prefers VirInstService. Otherwise it keeps one channel from m_ChannelFactory, aborts a
 * faulted one and makes a new one on the next call. Setting m_ChannelFactory drops the cached
 * channel. IsCommunicationException uses a status call as a reachability probe.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Services
{
    /// <summary>
    /// Forwards each call to the in-process service when the host handed one in, else to a
    /// channel of m_ChannelFactory, made on first use and again after a fault.
    /// </summary>
    public class TriPlusIIVirtualInstrumentServiceProxy : ITriPlusIIVirtualInstrument
    {
        /// <summary>
        /// Backing field of m_ChannelFactory. It must be set before Service is used when no
        /// VirInstService is given, because Service calls CreateChannel on it.
        /// </summary>
        private ChannelFactory<ITriPlusIIVirtualInstrument> m_Factory;
        /// <summary>
        /// The cached channel, reused across calls until it faults or the factory is replaced.
        /// </summary>
        private ITriPlusIIVirtualInstrument m_Channel;

        /// <summary>
        /// When set, it takes priority over the channel factory for every call, and no channel is
        /// created.
        /// </summary>
        public ITriPlusIIVirtualInstrument VirInstService { get; set; }

        public ChannelFactory<ITriPlusIIVirtualInstrument> m_ChannelFactory
        {
            get { return m_Factory; }
            set
            {
                m_Factory = value;
                // Clearing the cache makes the next call build a channel from the new factory; the
                // old channel is dropped here without being closed.
                m_Channel = null;
            }
        }

        private ITriPlusIIVirtualInstrument Service
        {
            get
            {
                if (VirInstService != null)
                {
                    return VirInstService;
                }
                // The as-cast yields null when no channel is cached, which skips the fault check.
                ICommunicationObject channel = m_Channel as ICommunicationObject;
                // A faulted WCF channel rejects every later call, and Close would throw on it, so
                // the channel is aborted and replaced.
                if (channel != null && channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                    m_Channel = null;
                }
                if (m_Channel == null)
                {
                    // Created lazily, so constructing the proxy or setting the factory opens no
                    // connection.
                    m_Channel = m_Factory.CreateChannel();
                }
                return m_Channel;
            }
        }

        /// <summary>
        /// True when the server can't be reached: a status request fails to communicate.
        /// </summary>
        public bool IsCommunicationException()
        {
            try
            {
                // The result is discarded; only whether the call throws matters. Because the call
                // goes through Service, a faulted channel is replaced before the probe.
                Service.GetInstStatus();
                return false;
            }
            catch (CommunicationException ex)
            {
                LogUtility.LogError(ex);
            }
            catch (TimeoutException ex)
            {
                LogUtility.LogError(ex);
            }
            // Communication and timeout failures count as unreachable; any other exception
            // propagates to the caller.
            return true;
        }

        public TriPlusIIStatusData GetInstStatus()
        {
            // Every contract method below delegates the same way. Ref arguments pass through, so
            // values written by the server reach the caller, and exceptions are not caught.
            return Service.GetInstStatus();
        }

        public string GetModules()
        {
            return Service.GetModules();
        }

        public void AddMethodScript(string scriptName, string methodScript)
        {
            Service.AddMethodScript(scriptName, methodScript);
        }

        public IDictionary<string, TriPlusIIParameterDefinition> ReadMethodScript(string scriptName, string methodScript, ref string name, ref string description)
        {
            return Service.ReadMethodScript(scriptName, methodScript, ref name, ref description);
        }

        public byte[] ReadMethodEditorData(string scriptName, string methodScript, ref string name, ref string description)
        {
            return Service.ReadMethodEditorData(scriptName, methodScript, ref name, ref description);
        }

        public uint ValidateVial(string vial, string tray, bool acquisition)
        {
            return Service.ValidateVial(vial, tray, acquisition);
        }

        public uint GetNextVial(ref string nextVial, string currentVial, string tray)
        {
            return Service.GetNextVial(ref nextVial, currentVial, tray);
        }

        public string ValidateMethod2(string scriptName, IDictionary<string, DataValue> parameters, string methodScript)
        {
            return Service.ValidateMethod2(scriptName, parameters, methodScript);
        }

        public bool StartOfflineRun(string scriptName, IDictionary<string, DataValue> methodParameters, IDictionary<string, DataValue> sampleParameters, string methodScript, string[] vials, bool isGetResult, int repetition)
        {
            return Service.StartOfflineRun(scriptName, methodParameters, sampleParameters, methodScript, vials, isGetResult, repetition);
        }

        public bool StartRunWithVials(int firstVial, int lastVial, int repetition)
        {
            return Service.StartRunWithVials(firstVial, lastVial, repetition);
        }

        public void AddClientMonitor(string clientID, eMonitorType type)
        {
            Service.AddClientMonitor(clientID, type);
        }

        public void RemoveClientMonitor(string clientID, eMonitorType type)
        {
            Service.RemoveClientMonitor(clientID, type);
        }

        public void SetClientAlive(string clientID)
        {
            Service.SetClientAlive(clientID);
        }

        public bool RunFinish(ref string message, ref SampleResultInfo[] results)
        {
            // The service fills in message and results through the ref parameters.
            return Service.RunFinish(ref message, ref results);
        }

        public bool StopRun()
        {
            return Service.StopRun();
        }

        public void DownloadMethod(string scriptName, IDictionary<string, DataValue> parameters, string methodScript)
        {
            Service.DownloadMethod(scriptName, parameters, methodScript);
        }

        public byte[] GetModuleConfiguration()
        {
            return Service.GetModuleConfiguration();
        }

        public string GetModuleConfiguration2()
        {
            return Service.GetModuleConfiguration2();
        }

        public void SetModuleConfiguration(byte[] configuration)
        {
            Service.SetModuleConfiguration(configuration);
        }

        public byte[] GetSyringeConfiguration()
        {
            return Service.GetSyringeConfiguration();
        }

        public void SetSyringeConfiguration(byte[] configuration, string userName)
        {
            Service.SetSyringeConfiguration(configuration, userName);
        }

        public bool IsVirtualTerminalConnected()
        {
            return Service.IsVirtualTerminalConnected();
        }

        public bool SetVirtualTerminalConnected(bool isConnected)
        {
            // The service's answer is returned unchanged, so a refused lock shows up only as false
            // here.
            return Service.SetVirtualTerminalConnected(isConnected);
        }

        public bool IsHasSampleIndexParameter(string scriptName, string methodScript)
        {
            return Service.IsHasSampleIndexParameter(scriptName, methodScript);
        }

        public bool IsBarcodeAvailable()
        {
            return Service.IsBarcodeAvailable();
        }

        public byte[] GetClientConfiguration()
        {
            return Service.GetClientConfiguration();
        }

        public bool IsSameModelConnected(string address, int port, string model)
        {
            return Service.IsSameModelConnected(address, port, model);
        }

        public bool IsConnected()
        {
            return Service.IsConnected();
        }

        public bool CheckAvailability(string address, int port, string model)
        {
            // Asks the server to do the check, whereas
            // TriPlusIIInstrumentManager.CheckAvailability opens a TCP connection itself.
            return Service.CheckAvailability(address, port, model);
        }
    }
}
