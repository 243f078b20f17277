using System.Collections.Generic;
using System.ServiceModel;
using Brimerel.TriPlusII.DataObjects;

namespace Brimerel.TriPlusII.Services
{
    public enum eMonitorType
    {
        TypePeriodical,
        TypeEvent
    }

    /// <summary>
    /// The instrument server's service: status and modules, method scripts and their parameter
    /// definitions, vials, runs and offline commands, module and syringe configurations, and the
    /// maintenance lock (the virtual terminal connection).
    /// </summary>
    [ServiceContract]
    public interface ITriPlusIIVirtualInstrument
    {
        [OperationContract] TriPlusIIStatusData GetInstStatus();
        [OperationContract] string GetModules();
        [OperationContract] void AddMethodScript(string scriptName, string methodScript);
        /// <summary>
        /// The parameter definitions of a script: of methodScript when it is given, else of the
        /// script registered or built in under scriptName. name and description receive the
        /// script's own name and description.
        /// </summary>
        [OperationContract] IDictionary<string, TriPlusIIParameterDefinition> ReadMethodScript(string scriptName, string methodScript, ref string name, ref string description);
        /// <summary>
        /// The editor data packet of a script: UTF-8 "name=value" lines of its initial values.
        /// </summary>
        [OperationContract] byte[] ReadMethodEditorData(string scriptName, string methodScript, ref string name, ref string description);
        /// <returns>0 when the vial is in the tray</returns>
        [OperationContract] uint ValidateVial(string vial, string tray, bool acquisition);
        /// <returns>0 when nextVial follows currentVial in the tray</returns>
        [OperationContract] uint GetNextVial(ref string nextVial, string currentVial, string tray);
        /// <returns>an empty string when the parameters fit the script, else the problems</returns>
        [OperationContract] string ValidateMethod2(string scriptName, IDictionary<string, DataValue> parameters, string methodScript);
        [OperationContract] bool StartOfflineRun(string scriptName, IDictionary<string, DataValue> methodParameters, IDictionary<string, DataValue> sampleParameters, string methodScript, string[] vials, bool isGetResult, int repetition);
        [OperationContract] bool StartRunWithVials(int firstVial, int lastVial, int repetition);
        [OperationContract] void AddClientMonitor(string clientID, eMonitorType type);
        [OperationContract] void RemoveClientMonitor(string clientID, eMonitorType type);
        [OperationContract] void SetClientAlive(string clientID);
        [OperationContract] bool RunFinish(ref string message, ref SampleResultInfo[] results);
        [OperationContract] bool StopRun();
        [OperationContract] void DownloadMethod(string scriptName, IDictionary<string, DataValue> parameters, string methodScript);
        [OperationContract] byte[] GetModuleConfiguration();
        [OperationContract] string GetModuleConfiguration2();
        [OperationContract] void SetModuleConfiguration(byte[] configuration);
        [OperationContract] byte[] GetSyringeConfiguration();
        [OperationContract] void SetSyringeConfiguration(byte[] configuration, string userName);
        [OperationContract] bool IsVirtualTerminalConnected();
        /// <returns>false when the lock is asked for and somebody holds it</returns>
        [OperationContract] bool SetVirtualTerminalConnected(bool isConnected);
        [OperationContract] bool IsHasSampleIndexParameter(string scriptName, string methodScript);
        [OperationContract] bool IsBarcodeAvailable();
        [OperationContract] byte[] GetClientConfiguration();
        [OperationContract] bool IsSameModelConnected(string address, int port, string model);
        [OperationContract] bool IsConnected();
        [OperationContract] bool CheckAvailability(string address, int port, string model);
    }
}
