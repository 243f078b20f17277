/*
 * Wraps a TriPlusII virtual instrument service for a client. Initialize builds a proxy, either
 * around an in-process service object or around a channel to a named-pipe or TCP endpoint derived
 * from the instrument ID, and later calls go through that proxy. When direct access is on, the
 * status and module properties re-read from the service on every get; otherwise they return
 * locally stored objects. An offline run needs SetOfflineCommandParameters, then
 * StartRunOfflineCommandMethod, then ProcessInProgressCommandMethod, which polls until the run
 * ends and raises RunOfflineCommandCompletedEvent. Initialize and the run methods lock on the
 * instance, so they serialize with each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;

using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.Services;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Managers
{
    /// <summary>
    /// Class for process commands from client.
    /// </summary>
    public class VirtualInstrumentManager
    {
        /// <summary>
        /// When true, Initialize builds the proxy and the status, module and parameter-definition
        /// getters query it. When false, Initialize only logs, and the getters return locally
        /// stored data.
        /// </summary>
        public bool IsDirectAccessServer = true;
        /// <summary>
        /// Initialize reads this only when VirInstService is null: true picks the named-pipe
        /// endpoint and false the TCP endpoint. It is also passed on to the channel factory.
        /// </summary>
        public bool IsUseNetService = true;
        /// <summary>
        /// Host part of the TCP address and of RouterAddress; the named-pipe address always uses
        /// localhost.
        /// </summary>
        public string ServerName = "localhost";
        /// <summary>
        /// Its InstID offsets the ports and the pipe name, so it must be set before Initialize.
        /// </summary>
        public AppEnvironment AppEnvironment = new AppEnvironment();
        /// <summary>
        /// store instrument status
        /// </summary>
        public TriPlusIIStatusData m_TriPlusIIStatusData = new TriPlusIIStatusData();
        /// <summary>
        /// Get Status,Modules,Parameteres from Server side
        /// </summary>
        public TriPlusIIVirtualInstrumentServiceProxy TriPlusIIVirtualInstrumentServiceProxy;
        /// <summary>
        /// Internal service object
        /// </summary>
        public Brimerel.TriPlusII.Services.ITriPlusIIVirtualInstrument VirInstService;

        /// <summary>
        /// Cached module data. In direct access mode the getter replaces it on each read.
        /// </summary>
        private TriPlusIIInstrumentData m_TriPlusIIInstrumentData = new TriPlusIIInstrumentData();
        private CustomMethodParameters m_MethodParameterData = new CustomMethodParameters();
        /// <summary>
        /// Filled by SetOfflineCommandParameters and read by StartRunOfflineCommandMethod and, for
        /// IsGetResult, by ProcessInProgressCommandMethod.
        /// </summary>
        private CommandParameters m_OfflineCommandParameters = new CommandParameters();
        
        /// <summary>
        /// msg is the message left by RunFinish or an exception's text; result is the first
        /// SampleResultInfo, or null when none was requested or returned.
        /// </summary>
        public delegate void RunOfflineCommandCompleted(string msg, object result);

        public event RunOfflineCommandCompleted RunOfflineCommandCompletedEvent;

        /// <summary>
        /// While empty, ProcessInProgressCommandMethod registers no client monitor and sends no
        /// keep-alive.
        /// </summary>
        private string m_parentID = "";
        /// <summary>
        /// Constructor
        /// </summary>
        public VirtualInstrumentManager()
        {
        }

        /// <summary>
        /// Initialize - Need to be called after all required public variables are set
        /// </summary>
        public void Initialize()
        {
            lock (this)
            {
                try
                {
                    // Setting up the proxy is skipped entirely when direct access is off, leaving
                    // TriPlusIIVirtualInstrumentServiceProxy unchanged.
                    if (IsDirectAccessServer)
                    {
                        LogUtility.LogMessage("VirtualInstrumentManager::Initialize - IsDirectAccessServer = true");    
                        TriPlusIIVirtualInstrumentServiceProxy tmpVirInstServiceProxy = new TriPlusIIVirtualInstrumentServiceProxy();
                        // An in-process service object takes priority, and no channel factory is
                        // created for it.
                        tmpVirInstServiceProxy.VirInstService = VirInstService;
                        if (tmpVirInstServiceProxy.VirInstService != null)
                        {
                            LogUtility.LogMessage("VirtualInstrumentManager::Initialize - Access using VirInstService");                            
                        }
                        else
                        {
                            string serviceAddress = "";                         
                            // For example, InstID 3 gives port 62003. Only the TCP branch uses it.
                            int port = 62000 + AppEnvironment.InstID;
                            if (IsUseNetService)
                            {
                                // For example, InstID 3 yields a pipe path ending in
                                // TriPlusII3/ITriPlusIIVirtualInstrument. The TimeSpan passed here
                                // is 300 seconds.
                                serviceAddress = "net.pipe://localhost/Brimerel.Services.TriPlusII" + AppEnvironment.InstID.ToString() + "/ITriPlusIIVirtualInstrument";
                                LogUtility.LogMessage("VirtualInstrumentManager::Initialize - Access using NetService serviceAddress = " + serviceAddress);                            
                                tmpVirInstServiceProxy.m_ChannelFactory = ServiceUtility.CreateChannelFactory<Brimerel.TriPlusII.Services.ITriPlusIIVirtualInstrument>(serviceAddress, null, new TimeSpan(0, 0, 300), IsUseNetService, true);
                            }
                            else
                            {
                                serviceAddress = "net.tcp://" + ServerName + ":" + port.ToString() + "/Brimerel.Services.TriPlusII/ITriPlusIIVirtualInstrument";
                                LogUtility.LogMessage("VirtualInstrumentManager::Initialize - Access using TcpService serviceAddress = " + serviceAddress);                            
                                tmpVirInstServiceProxy.m_ChannelFactory = ServiceUtility.CreateChannelFactory<Brimerel.TriPlusII.Services.ITriPlusIIVirtualInstrument>(serviceAddress, null, new TimeSpan(0, 0, 300), IsUseNetService, true);
                                // If the first TCP endpoint reports a communication problem, a
                                // second factory is built on the SecurityNone path, with the last
                                // argument false.
                                if (tmpVirInstServiceProxy.IsCommunicationException())
                                {
                                    serviceAddress = "net.tcp://" + ServerName + ":" + port.ToString() + "/Brimerel.Services.TriPlusII.SecurityNone/ITriPlusIIVirtualInstrument";
                                    LogUtility.LogMessage("VirtualInstrumentManager::Initialize - Access using TcpService serviceAddress = " + serviceAddress);                            
                                    tmpVirInstServiceProxy.m_ChannelFactory = ServiceUtility.CreateChannelFactory<Brimerel.TriPlusII.Services.ITriPlusIIVirtualInstrument>(serviceAddress, null, new TimeSpan(0, 0, 300), IsUseNetService, false);
                                }
                            }
                        }
                        // The public field is replaced only after the proxy is configured. If an
                        // exception occurs earlier, the field keeps its previous value, which may
                        // be null.
                        TriPlusIIVirtualInstrumentServiceProxy = tmpVirInstServiceProxy;
                    }
                    else
                    {
                        LogUtility.LogMessage("VirtualInstrumentManager::Initialize - IsDirectAccessServer = false");    
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are only logged, so a caller cannot tell from Initialize whether
                    // setup succeeded.
                    LogUtility.LogError(ex);
                }
            }
        }

        public string RouterAddress()
        {
            // Uses a separate port base from the service: InstID 3 with ServerName "localhost"
            // yields "localhost:63003".
            int port = 63000 + AppEnvironment.InstID;
            return ServerName + ":" + port.ToString();
        }

        /// <summary>
        /// TriPlusIIStatusData read only, by default return local data store in m_TriPlusIIStatusData
        /// But DA mode will read status from VirInst every time, can use DA mode by submit TriPlusIIStatusData
        /// </summary>
        public TriPlusIIStatusData TriPlusIIStatusData
        {
            set
            {
                // A null value is replaced by a fresh object, so outside direct access mode the
                // getter does not return null.
                if (value != null)
                {
                    m_TriPlusIIStatusData = value;
                }
                else
                {
                    m_TriPlusIIStatusData = new TriPlusIIStatusData();
                }
            }
            get
            {
                // DirectAccess mode will read status from VirInst
                if (IsDirectAccessServer && TriPlusIIVirtualInstrumentServiceProxy != null)
                {
                    // Each read makes a service call and overwrites the cached value.
                    // GetTriPlusIIStatusData therefore returns whatever was last fetched or set.
                    m_TriPlusIIStatusData = TriPlusIIVirtualInstrumentServiceProxy.GetInstStatus();
                }
                return m_TriPlusIIStatusData;
            }
        }

        /// <summary>
        /// Returns the cached status without calling the service.
        /// </summary>
        public TriPlusIIStatusData GetTriPlusIIStatusData()
        {
            return m_TriPlusIIStatusData;
        }

        /// <summary>
        /// Modules and method parameters in TriPlusIIInstrumentData
        /// </summary>
        public TriPlusIIInstrumentData TriPlusIIInstrumentData
        {
            set
            {
                m_TriPlusIIInstrumentData = value;
            }
            get
            {
                if (IsDirectAccessServer)
                {
                    // IsInstrumentAlive itself reads status through the proxy, so one get here
                    // makes two service calls when the instrument is alive.
                    if (IsInstrumentAlive())
                    {
                        string strModules = TriPlusIIVirtualInstrumentServiceProxy.GetModules();
                        // An empty reply keeps the previously cached data rather than clearing it.
                        if (!string.IsNullOrEmpty(strModules))
                        {
                            // Because of the "as" cast, a deserialized object of another type
                            // turns the cache, and the returned value, into null.
                            m_TriPlusIIInstrumentData = ValueObjectBase.Deserialize(typeof(TriPlusIIInstrumentData), strModules) as TriPlusIIInstrumentData;
                        }
                    }
                    else
                    {
                        // When the instrument is not alive, the cache is reset to an empty object,
                        // so stale modules are not returned.
                        m_TriPlusIIInstrumentData = new TriPlusIIInstrumentData();
                    }
                }
                return m_TriPlusIIInstrumentData;
            }
        }

        /// <returns> dictionary of parameteres defination</returns>
        public IDictionary<string, Brimerel.TriPlusII.DataObjects.TriPlusIIParameterDefinition> GetParameterDefinitions(string scriptName, string methodScript)
        {
            IDictionary<string, TriPlusIIParameterDefinition> dicParameterDefinitions = new Dictionary<string, TriPlusIIParameterDefinition>();
            if (IsDirectAccessServer)
            {
                if (IsInstrumentAlive())
                {
                    // Empty script names return an empty dictionary without contacting the
                    // service.
                    if (string.IsNullOrEmpty(scriptName) || string.IsNullOrEmpty(methodScript))
                    {
                        return dicParameterDefinitions;
                    }
                    // The script is registered first so that ReadMethodScript can find it by name.
                    // The name and description outputs that follow are discarded.
                    TriPlusIIVirtualInstrumentServiceProxy.AddMethodScript(scriptName, methodScript);
#region mixed versions interface
                    if (TriPlusIIVirtualInstrumentServiceProxy != null)
                    {
                        string name = "";
                        string description = "";

                        dicParameterDefinitions = TriPlusIIVirtualInstrumentServiceProxy.ReadMethodScript(scriptName, "", ref name, ref description);
                    }
#endregion
                }
            }
            else
            {
                // Outside direct access mode the script arguments are ignored and the locally held
                // static parameters are returned.
                dicParameterDefinitions = MethodParameterData.GetMethodParameters();
            }
            return dicParameterDefinitions;
        }

        /// <summary>
        /// Static method parameters in CustomMethodParameters
        /// </summary>
        public CustomMethodParameters MethodParameterData
        {
            set
            {
                m_MethodParameterData = value;
            }
            get
            {
                return m_MethodParameterData;
            }
        }

        /// <summary>
        /// Check TriPlusII alive or not
        /// </summary>
        /// <returns>true, if TriPlusII is OK for running</returns>
        public bool IsInstrumentAlive()
        {
            // Any exception, such as one from a null proxy, leaves the result false.
            bool isAlive = false;
            try
            {
                var tmpStatus = this.TriPlusIIStatusData;
                // Both conditions must hold: the status must not be the program-error state, and
                // IsAlive must be set.
                if (tmpStatus.VirInstStatus != VirInstStatus.VirInst_ProgramError && tmpStatus.IsAlive)
                {
                    isAlive = true;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return isAlive;
        }

        /// <summary>
        /// Check TriPlusII exist & alive or not
        /// </summary>
        /// <returns>true, if TriPlusII is alive</returns>
        public bool IsServerAlive()
        {
            bool isAlive = false;
            try
            {
                // Unlike IsInstrumentAlive, this ignores IsAlive. It can therefore be true while
                // IsInstrumentAlive is false; outside direct access mode it checks the stored
                // status.
                if (TriPlusIIStatusData.VirInstStatus != VirInstStatus.VirInst_ProgramError)
                {
                    isAlive = true;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return isAlive;
        }
        /// <returns>0 if success</returns>
        public uint ValidateVial(string strVial, string strTrayName, bool bAcquisition)
        {
            // When the instrument is not alive, no check is made and 0 is returned. An exception
            // returns 1.
            uint ret = 0;

            try
            {
                if (IsInstrumentAlive())
                {
                    ret = TriPlusIIVirtualInstrumentServiceProxy.ValidateVial(strVial, strTrayName, bAcquisition);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return 1;
            }

            return ret;
        }

        /// <returns>0 if success</returns>
        public uint GetNextVial(ref string strNextVial, string strCurrentVial, string strTrayName)
        {
            // When the instrument is not alive, strNextVial is left unchanged and 0 is returned.
            // An exception returns 1.
            uint ret = 0;

            try
            {
                if (IsInstrumentAlive())
                {
                    ret = TriPlusIIVirtualInstrumentServiceProxy.GetNextVial(ref strNextVial, strCurrentVial, strTrayName);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return 1;
            }

            return ret;
        }


        public void GetInstrumentData(ref TriPlusIIMethodData method)
        {
            try
            {
                // Reading the property may query the service and may assign an empty or null
                // object, as described at its getter.
                method.InstrumentObjects = this.TriPlusIIInstrumentData;
               
                if (IsInstrumentAlive())
                {
                    method.IsConnected = true;
                }
                else
                {
                    method.IsConnected = false;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Must be called before StartRunOfflineCommandMethod and ProcessInProgressCommandMethod,
        /// which read both stored values.
        /// </summary>
        public void SetOfflineCommandParameters(string parentID, CommandParameters parameters)
        {
            m_parentID = parentID;
            m_OfflineCommandParameters = parameters;
        }

        public string StartRunOfflineCommandMethod(bool isValidate)
        {
            lock (this)
            {
                string ret = "";
                try
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " VirtualInstrumentManager:StartRunOfflineCommandMethod");
                    // Validation is optional. A non-empty message from ValidateMethod2, or its
                    // exception's text, prevents the run from starting.
                    if (isValidate)
                    {
                        try
                        {
                            ret = TriPlusIIVirtualInstrumentServiceProxy.ValidateMethod2(m_OfflineCommandParameters.MethodName, m_OfflineCommandParameters.GetMethodParameters(), m_OfflineCommandParameters.MethodScript);
                        }
                        catch (Exception ex)
                        {
                            ret = ex.Message;
                            LogUtility.LogError(ex);
                        }
                    }
                    if (string.IsNullOrEmpty(ret))
                    {
                        // The method parameters and the script are resent here even after
                        // validation. An empty return string means the run started.
                        if (!TriPlusIIVirtualInstrumentServiceProxy.StartOfflineRun(m_OfflineCommandParameters.MethodName, m_OfflineCommandParameters.GetMethodParameters(), m_OfflineCommandParameters.GetSampleParameters(), m_OfflineCommandParameters.MethodScript, m_OfflineCommandParameters.Vials,m_OfflineCommandParameters.IsGetResult,m_OfflineCommandParameters.Repetition))
                        {
                            ret = ResourceUtility.GetString("Manager_CannotRunOfflineCommand");
                            LogUtility.LogMessage(ret);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ret = ex.Message;
                    LogUtility.LogError(ex);
                }
                return ret;
            }
        }
        /// <summary>
        /// Returns an empty string on success, a localized message when StartRunWithVials returns
        /// false, or the exception text.
        /// </summary>
        public string StartRunCommandMethod(int firstVial, int lastVial, int repetition)
        {
            lock (this)
            {
                string ret = "";
                try
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " VirtualInstrumentManager:StartRunCommandMethod");
                    if (!TriPlusIIVirtualInstrumentServiceProxy.StartRunWithVials(firstVial,lastVial,repetition))
                    {
                        ret = ResourceUtility.GetString("Manager_CannotRunSamples");
                    }
                }
                catch (Exception ex)
                {
                    ret = ex.Message;
                    LogUtility.LogError(ex);
                }
                return ret;
            }

        }

        public void ProcessInProgressCommandMethod()
        {
            lock (this)
            {
                SampleResultInfo sampleResultInfo = null;
                string msg = "";
                try
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " VirtualInstrumentManager:ProcessInProgressCommandMethod - Begin");
                    // Starts as an empty array, so the length check after the loop works even if
                    // RunFinish leaves results untouched.
                    SampleResultInfo[] results = new SampleResultInfo[] {};
                    bool isFinish = false;
                    if (!string.IsNullOrEmpty(m_parentID))
                    {
                        // The periodic monitor is registered once before polling, and
                        // SetClientAlive is sent on each pass to keep it current.
                        TriPlusIIVirtualInstrumentServiceProxy.AddClientMonitor(m_parentID, eMonitorType.TypePeriodical);
                    }
                    do
                    {
                        if (!string.IsNullOrEmpty(m_parentID))
                        {
                            TriPlusIIVirtualInstrumentServiceProxy.SetClientAlive(m_parentID);
                        }
                        // Polls every 5 seconds with no timeout. The sleep also follows the
                        // finishing call, so a run that finishes on the third poll returns after
                        // about 15 seconds. The lock is held throughout, which blocks Initialize
                        // and the start methods on this instance.
                        isFinish = TriPlusIIVirtualInstrumentServiceProxy.RunFinish(ref msg, ref results);
                        System.Threading.Thread.Sleep(5000);
                    } while (!isFinish);
                    if (!string.IsNullOrEmpty(m_parentID))
                    {
                        TriPlusIIVirtualInstrumentServiceProxy.RemoveClientMonitor(m_parentID, eMonitorType.TypePeriodical);
                    }
                    // Only the first result is passed on, and only when the offline parameters
                    // asked for results.
                    if (m_OfflineCommandParameters.IsGetResult && results.GetLength(0) > 0)
                    {
                        sampleResultInfo = results[0];
                    }
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                    LogUtility.LogError(ex);
                }
                finally
                {
                    // Runs in finally, so subscribers are notified on failure too, with msg
                    // holding the exception text.
                    if (RunOfflineCommandCompletedEvent != null)
                    {
                        RunOfflineCommandCompletedEvent(msg, sampleResultInfo);
                    }
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " VirtualInstrumentManager:ProcessInProgressCommandMethod - End");
                }
            }
        }
        public bool StopASOperation()
        {
            try
            {
                // Stops only when the server is up, no sequence run is active and no batch is
                // running. In direct access mode each TriPlusIIStatusData read is a separate
                // service call.
                if (IsServerAlive() && TriPlusIIStatusData.IsNotInSequenceRun && !TriPlusIIStatusData.IsRunningBatch)
                {
                    return TriPlusIIVirtualInstrumentServiceProxy.StopRun();
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Copies module lists from the script's parameter definitions onto the method's
        /// reference-type parameter values, matched by name.
        /// </summary>
        public void GetParameterDefinitions(ref TriPlusIIMethodData method)
        {
            try
            {
                if (method == null)
                {
                    return;
                }
                IDictionary<string, TriPlusIIParameterDefinition> dicParameterDefinitions = this.GetParameterDefinitions(method.GetScripName(), method.MethodScript);
                // With no definitions, the method's parameters are left unchanged.
                if (dicParameterDefinitions == null || dicParameterDefinitions.Count() <= 0)
                {
                    return;
                }
                foreach (TriPlusIIParameterDefinition methodParameter in method.MethodParameterValues)
                {
                    // Parameters that are not reference types, or whose names are absent from the
                    // definitions, keep their current Modules.
                    if(methodParameter.IsReferenceType && dicParameterDefinitions.Keys.Contains(methodParameter.Name))
                    {
                        methodParameter.Modules = dicParameterDefinitions[methodParameter.Name].Modules;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
    }
}
