// Stand-in for the instrument server, the separate program that commands the autosampler and is
// not part of this code. It runs in-process and simulates the autosampler from its own small
// state (modules, alive and error flags, the downloaded method, the run in progress, the
// maintenance lock); every reply follows from the call's input and that state.
//
// Besides the built-in scripts (one per sampling mode, and the offline commands "Cmd_..." of the
// settings file), it reads custom scripts in a simple text format of its own, one "Key=Value"
// line each (other lines and unknown keys are ignored, ";" starts a comment line):
//     Script=MyScript                             the script's own name
//     Description=Washes and injects twice
//     Param.SampleVolume=Sample volume;1;0.1;10;µL    Caption;Default;Minimum;Maximum;Unit;Choice|Choice
//     Param.Solvent=Solvent;A;;;;A|B
//     Module.Tray=Sample tray;Tray                Caption;Kind: names an installed module of that kind
//     Step=...                                    the steps; not simulated
// A parameter named "SampleIndex" marks a script that injects from vials.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Services;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.InstrumentServer
{
    /// <summary>
    /// The in-process instrument server. All members may be called from any thread.
    /// </summary>
    public class TriPlusIIServerStandIn : ITriPlusIIVirtualInstrument
    {
        public const string SampleIndexParameter = "SampleIndex";
        public const string ReadBarcodeCommand = "Cmd_Read_Barcode";
        public const string StoppedMessage = "Stopped by user";

        private const string CommandPrefix = "Cmd_";
        private const string CommandSectionPrefix = "Offline_Command_";

        private static readonly string[] ModeScripts = { "Syringe", "Headspace", "Fiber", "SPMEarrow", "IT_EX" };
        private static readonly string[] CommandScripts = { "Cmd_Syringe_Wash", "Cmd_Headspace_Syringe_Wash", "Cmd_Fiber_Conditioning", "Cmd_ITEX_Conditioning", ReadBarcodeCommand, "Cmd_LC_Injection_Port_Wash" };
        // The barcode command gets tray and vial as sample parameters, so the plug-in validates
        // its method parameters without them; they are checked when the command starts.
        private static readonly string[] BarcodeSampleParameters = { "tray", "vial" };

        private readonly object m_Lock = new object();

        private TriPlusIIInstrumentData m_Modules = CreateDefaultModules();
        private bool m_IsAlive = true;
        private bool m_IsProgramError;
        private string m_LastError = "";
        private int m_RunMilliseconds = 2000;
        private string m_Model = "GC2";
        private IPAddress m_InstrumentAddress = IPAddress.Loopback;
        private int m_InstrumentPort;

        private readonly Dictionary<string, string> m_Scripts = new Dictionary<string, string>();
        private readonly List<KeyValuePair<string, eMonitorType>> m_Monitors = new List<KeyValuePair<string, eMonitorType>>();
        private readonly Dictionary<string, DateTime> m_ClientAliveTimes = new Dictionary<string, DateTime>();
        private string m_MethodName;
        private Dictionary<string, string> m_MethodParameters = new Dictionary<string, string>();
        private string m_MethodScript = "";
        private bool m_IsTerminalConnected;
        private string m_SyringeExchangeUser;

        // The run in progress, and what the last one left.
        private bool m_IsRunning;
        private bool m_IsSequenceRun;
        private string m_RunText = "";
        private int m_RunNumber;
        private Timer m_RunTimer;
        private SampleResultInfo[] m_PendingResults = new SampleResultInfo[0];
        private SampleResultInfo[] m_LastResults = new SampleResultInfo[0];
        private string m_LastRunMessage = "";

        #region State

        public TriPlusIIInstrumentData Modules
        {
            get { lock (m_Lock) { return m_Modules; } }
            set { lock (m_Lock) { m_Modules = value ?? new TriPlusIIInstrumentData(); } }
        }

        public bool IsAlive
        {
            get { lock (m_Lock) { return m_IsAlive; } }
            set { lock (m_Lock) { m_IsAlive = value; } }
        }

        public bool IsProgramError
        {
            get { lock (m_Lock) { return m_IsProgramError; } }
            set { lock (m_Lock) { m_IsProgramError = value; } }
        }

        public string LastError
        {
            get { lock (m_Lock) { return m_LastError; } }
            set { lock (m_Lock) { m_LastError = value ?? ""; } }
        }

        /// <summary>
        /// How long a simulated run or command takes.
        /// </summary>
        public int RunMilliseconds
        {
            get { lock (m_Lock) { return m_RunMilliseconds; } }
            set { lock (m_Lock) { m_RunMilliseconds = Math.Max(0, value); } }
        }

        /// <summary>
        /// The model of the connected instrument ("GC1" or "GC2").
        /// </summary>
        public string Model
        {
            get { lock (m_Lock) { return m_Model; } }
            set { lock (m_Lock) { m_Model = value; } }
        }

        /// <summary>
        /// The address of the instrument the server talks to.
        /// </summary>
        public IPAddress InstrumentAddress
        {
            get { lock (m_Lock) { return m_InstrumentAddress; } }
            set { lock (m_Lock) { m_InstrumentAddress = value; } }
        }

        public int InstrumentPort
        {
            get { lock (m_Lock) { return m_InstrumentPort; } }
            set { lock (m_Lock) { m_InstrumentPort = value; } }
        }

        public bool IsRunning
        {
            get { lock (m_Lock) { return m_IsRunning; } }
        }

        /// <summary>
        /// The clients with a registered monitor of any type, a copy.
        /// </summary>
        public IList<string> ClientMonitors
        {
            get
            {
                lock (m_Lock)
                {
                    List<string> clients = new List<string>();
                    foreach (KeyValuePair<string, eMonitorType> monitor in m_Monitors)
                    {
                        if (!clients.Contains(monitor.Key))
                        {
                            clients.Add(monitor.Key);
                        }
                    }
                    return clients;
                }
            }
        }

        /// <summary>
        /// Whether a client has a monitor of that type.
        /// </summary>
        public bool IsMonitored(string clientID, eMonitorType type)
        {
            lock (m_Lock)
            {
                return m_Monitors.Contains(new KeyValuePair<string, eMonitorType>(clientID, type));
            }
        }

        /// <summary>
        /// When each client last said it is alive, a copy.
        /// </summary>
        public IDictionary<string, DateTime> ClientAliveTimes
        {
            get { lock (m_Lock) { return new Dictionary<string, DateTime>(m_ClientAliveTimes); } }
        }

        /// <summary>
        /// The script name of the downloaded method, null when none was downloaded.
        /// </summary>
        public string DownloadedMethodName
        {
            get { lock (m_Lock) { return m_MethodName; } }
        }

        /// <summary>
        /// The parameter values of the downloaded method by name, a copy.
        /// </summary>
        public IDictionary<string, string> DownloadedMethodParameters
        {
            get { lock (m_Lock) { return new Dictionary<string, string>(m_MethodParameters); } }
        }

        public string DownloadedMethodScript
        {
            get { lock (m_Lock) { return m_MethodScript; } }
        }

        /// <summary>
        /// The user of the last syringe exchange, null when there was none.
        /// </summary>
        public string SyringeExchangeUser
        {
            get { lock (m_Lock) { return m_SyringeExchangeUser; } }
        }

        public static TriPlusIIInstrumentData CreateDefaultModules()
        {
            TriPlusIIInstrumentData modules = new TriPlusIIInstrumentData();
            modules.Modules.Add(new ModuleData { ID = "Tray1", Kind = ModuleData.Tray, Capacity = 54 });
            modules.Modules.Add(new ModuleData { ID = "Tray2", Kind = ModuleData.Tray, Capacity = 54 });
            modules.Modules.Add(new ModuleData { ID = "CooledTray1", Kind = ModuleData.CooledTray, Capacity = 32 });
            modules.Modules.Add(new ModuleData { ID = "Syringe1", Kind = ModuleData.Syringe, Capacity = 10, Type = eSyringeType.Liquid });
            modules.Modules.Add(new ModuleData { ID = "Conditioning1", Kind = ModuleData.ConditioningStation });
            modules.Modules.Add(new ModuleData { ID = "SPME1", Kind = ModuleData.SPME });
            modules.Modules.Add(new ModuleData { ID = "ITEX1", Kind = ModuleData.ITEX });
            modules.Modules.Add(new ModuleData { ID = "Barcode1", Kind = ModuleData.BarcodeReader });
            return modules;
        }

        #endregion

        #region Status and modules

        public TriPlusIIStatusData GetInstStatus()
        {
            lock (m_Lock)
            {
                TriPlusIIStatusData status = new TriPlusIIStatusData();
                if (m_IsProgramError)
                {
                    status.VirInstStatus = VirInstStatus.VirInst_ProgramError;
                    status.StatusMessage = "Program error";
                }
                else if (!m_IsAlive)
                {
                    status.VirInstStatus = VirInstStatus.NotConnected;
                    status.StatusMessage = "Not connected";
                }
                else if (m_IsRunning)
                {
                    status.VirInstStatus = VirInstStatus.Busy;
                    status.StatusMessage = "Running " + m_RunText;
                }
                else
                {
                    status.VirInstStatus = VirInstStatus.Ready;
                    status.StatusMessage = "Ready";
                }
                status.IsAlive = m_IsAlive;
                status.IsNotInSequenceRun = !(m_IsRunning && m_IsSequenceRun);
                status.IsRunningBatch = false;
                status.LastError = m_LastError;
                return status;
            }
        }

        public string GetModules()
        {
            lock (m_Lock)
            {
                return m_Modules.Serialize();
            }
        }

        public byte[] GetModuleConfiguration()
        {
            return Encoding.UTF8.GetBytes(GetModules());
        }

        public string GetModuleConfiguration2()
        {
            return GetModules();
        }

        public void SetModuleConfiguration(byte[] configuration)
        {
            TriPlusIIInstrumentData modules = (TriPlusIIInstrumentData)ValueObjectBase.Deserialize(typeof(TriPlusIIInstrumentData), FromBytes(configuration));
            lock (m_Lock)
            {
                m_Modules = modules;
            }
        }

        public byte[] GetSyringeConfiguration()
        {
            lock (m_Lock)
            {
                ModuleData syringe = m_Modules.Modules.Find(module => module.Kind == ModuleData.Syringe);
                return syringe != null ? Encoding.UTF8.GetBytes(syringe.Serialize()) : null;
            }
        }

        public void SetSyringeConfiguration(byte[] configuration, string userName)
        {
            ModuleData syringe = (ModuleData)ValueObjectBase.Deserialize(typeof(ModuleData), FromBytes(configuration));
            syringe.Kind = ModuleData.Syringe;
            lock (m_Lock)
            {
                int index = m_Modules.Modules.FindIndex(module => module.Kind == ModuleData.Syringe);
                if (index >= 0)
                {
                    m_Modules.Modules[index] = syringe;
                }
                else
                {
                    m_Modules.Modules.Add(syringe);
                }
                m_SyringeExchangeUser = userName;
            }
        }

        public bool IsBarcodeAvailable()
        {
            lock (m_Lock)
            {
                return m_Modules.GetModules(ModuleData.BarcodeReader).Count > 0;
            }
        }

        public byte[] GetClientConfiguration()
        {
            lock (m_Lock)
            {
                ModuleData syringe = m_Modules.Modules.Find(module => module.Kind == ModuleData.Syringe);
                string text = "Model=" + m_Model
                    + ";Syringe=" + (syringe != null ? syringe.ID : "")
                    + ";Address=" + (m_InstrumentAddress != null ? m_InstrumentAddress.ToString() : "")
                    + ";Port=" + m_InstrumentPort.ToString(CultureInfo.InvariantCulture);
                return Encoding.UTF8.GetBytes(text);
            }
        }

        #endregion

        #region Scripts

        public void AddMethodScript(string scriptName, string methodScript)
        {
            if (string.IsNullOrEmpty(scriptName))
            {
                return;
            }
            lock (m_Lock)
            {
                // An empty text takes the registration back.
                if (string.IsNullOrEmpty(methodScript))
                {
                    m_Scripts.Remove(scriptName);
                }
                else
                {
                    m_Scripts[scriptName] = methodScript;
                }
            }
        }

        public IDictionary<string, TriPlusIIParameterDefinition> ReadMethodScript(string scriptName, string methodScript, ref string name, ref string description)
        {
            Dictionary<string, TriPlusIIParameterDefinition> definitions = new Dictionary<string, TriPlusIIParameterDefinition>();
            lock (m_Lock)
            {
                Script script = FindScript(scriptName, methodScript, true);
                if (script != null)
                {
                    name = script.Name;
                    description = script.Description;
                    foreach (TriPlusIIParameterDefinition definition in script.Definitions.Values)
                    {
                        definitions[definition.Name] = definition;
                    }
                }
            }
            return definitions;
        }

        public byte[] ReadMethodEditorData(string scriptName, string methodScript, ref string name, ref string description)
        {
            lock (m_Lock)
            {
                Script script = FindScript(scriptName, methodScript, true);
                if (script == null)
                {
                    return null;
                }
                name = script.Name;
                description = script.Description;
                StringBuilder text = new StringBuilder();
                foreach (TriPlusIIParameterDefinition definition in script.Definitions.Values)
                {
                    text.Append(definition.Name).Append('=').Append(definition.DefaultValue).Append('\n');
                }
                return Encoding.UTF8.GetBytes(text.ToString());
            }
        }

        public bool IsHasSampleIndexParameter(string scriptName, string methodScript)
        {
            lock (m_Lock)
            {
                Script script = FindScript(scriptName, methodScript, false);
                if (script == null || script.IsCommand)
                {
                    return false;
                }
                return script.IsMode || script.Definitions.ContainsKey(SampleIndexParameter);
            }
        }

        public string ValidateMethod2(string scriptName, IDictionary<string, DataValue> parameters, string methodScript)
        {
            lock (m_Lock)
            {
                return Validate(scriptName, parameters, methodScript, false);
            }
        }

        /// <summary>
        /// "" when every definition of the script has a fitting value, else the problems, one a
        /// line. Unless isComplete, the barcode command's sample parameters may be missing.
        /// </summary>
        private string Validate(string scriptName, IDictionary<string, DataValue> parameters, string methodScript, bool isComplete)
        {
            Script script = FindScript(scriptName, methodScript, false);
            if (script == null)
            {
                return "Unknown script '" + scriptName + "'";
            }
            List<string> messages = new List<string>();
            foreach (TriPlusIIParameterDefinition definition in script.Definitions.Values)
            {
                DataValue value;
                bool isGiven = parameters != null && parameters.TryGetValue(definition.Name, out value) && value != null;
                if (!isGiven && !isComplete && script.IsCommand && script.Name == ReadBarcodeCommand && Array.IndexOf(BarcodeSampleParameters, definition.Name) >= 0)
                {
                    continue;
                }
                string text = isGiven ? parameters[definition.Name].Value : "";
                string message = definition.Validate(text);
                if (message != null)
                {
                    messages.Add(message);
                }
            }
            return string.Join(Environment.NewLine, messages.ToArray());
        }

        /// <summary>
        /// The script of methodScript when it is given (registered under its own name when
        /// isRegister), else the one registered or built in under scriptName, else null.
        /// </summary>
        private Script FindScript(string scriptName, string methodScript, bool isRegister)
        {
            if (!string.IsNullOrEmpty(methodScript))
            {
                Script parsed = ParseScript(scriptName, methodScript);
                if (isRegister && !string.IsNullOrEmpty(parsed.Name))
                {
                    m_Scripts[parsed.Name] = methodScript;
                }
                return parsed;
            }
            if (string.IsNullOrEmpty(scriptName))
            {
                return null;
            }
            string registered;
            if (m_Scripts.TryGetValue(scriptName, out registered))
            {
                return ParseScript(scriptName, registered);
            }
            if (Array.IndexOf(ModeScripts, scriptName) >= 0)
            {
                return CreateModeScript(scriptName);
            }
            if (Array.IndexOf(CommandScripts, scriptName) >= 0)
            {
                return CreateCommandScript(scriptName);
            }
            return null;
        }

        /// <summary>
        /// A sampling mode's script takes the values of the mode's pages.
        /// </summary>
        private static Script CreateModeScript(string mode)
        {
            Script script = new Script { Name = mode, Description = "Built-in script of the " + mode + " sampling mode", IsMode = true };
            TriPlusIIMethodData method = new TriPlusIIMethodData { WorkingMode = (eWorkingMode)Enum.Parse(typeof(eWorkingMode), mode) };
            foreach (string page in method.GetPageIDs())
            {
                foreach (TriPlusIIParameterDefinition definition in MethodSettings.GetPageDefinitions(page))
                {
                    script.Definitions[definition.Name] = definition;
                }
            }
            return script;
        }

        /// <summary>
        /// An offline command takes the parameters of its section of the settings file, each
        /// defined like the value it gets.
        /// </summary>
        private static Script CreateCommandScript(string command)
        {
            Script script = new Script { Name = command, Description = "Built-in offline command " + command.Substring(CommandPrefix.Length).Replace('_', ' '), IsCommand = true };
            foreach (KeyValuePair<string, string> line in MethodSettings.GetSection(CommandSectionPrefix + command.Substring(CommandPrefix.Length), null))
            {
                TriPlusIIParameterDefinition found = MethodSettings.FindDefinition(line.Value);
                TriPlusIIParameterDefinition definition = found != null ? (TriPlusIIParameterDefinition)found.Clone() : new TriPlusIIParameterDefinition { Caption = line.Key };
                definition.Name = line.Key;
                script.Definitions[definition.Name] = definition;
            }
            return script;
        }

        /// <summary>
        /// A custom script from its text (format: see the top of this file). A module parameter
        /// offers the modules of its kind installed now.
        /// </summary>
        private Script ParseScript(string scriptName, string text)
        {
            Script script = new Script { Name = scriptName ?? "", Description = "" };
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                int split = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith(";") || split <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                if (key == "Script")
                {
                    script.Name = value;
                }
                else if (key == "Description")
                {
                    script.Description = value;
                }
                else if (key.StartsWith("Param.") && key.Length > "Param.".Length)
                {
                    string name = key.Substring("Param.".Length);
                    script.Definitions[name] = MethodSettings.ParseDefinition(name, value);
                }
                else if (key.StartsWith("Module.") && key.Length > "Module.".Length)
                {
                    string[] fields = (value + ";").Split(';');
                    List<string> ids = m_Modules.GetModules(fields[1].Trim()).ConvertAll(module => module.ID);
                    TriPlusIIParameterDefinition definition = new TriPlusIIParameterDefinition();
                    definition.Name = key.Substring("Module.".Length);
                    definition.Caption = fields[0];
                    definition.IsReferenceType = true;
                    definition.Modules = ids.ToArray();
                    definition.DefaultValue = ids.Count > 0 ? ids[0] : "";
                    definition.Value = definition.DefaultValue;
                    script.Definitions[definition.Name] = definition;
                }
            }
            return script;
        }

        private class Script
        {
            public string Name;
            public string Description;
            public bool IsMode;
            public bool IsCommand;
            public readonly Dictionary<string, TriPlusIIParameterDefinition> Definitions = new Dictionary<string, TriPlusIIParameterDefinition>();
        }

        #endregion

        #region Vials

        public uint ValidateVial(string vial, string tray, bool acquisition)
        {
            lock (m_Lock)
            {
                return IsVialInTray(vial, tray) ? 0u : 1u;
            }
        }

        public uint GetNextVial(ref string nextVial, string currentVial, string tray)
        {
            lock (m_Lock)
            {
                int current;
                if (!int.TryParse((currentVial ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out current) || current < 0)
                {
                    return 1;
                }
                string next = (current + 1).ToString(CultureInfo.InvariantCulture);
                if (!IsVialInTray(next, tray))
                {
                    return 1;
                }
                nextVial = next;
                return 0;
            }
        }

        private ModuleData FindTray(string tray)
        {
            return m_Modules.Modules.Find(module => module.ID == tray && (module.Kind == ModuleData.Tray || module.Kind == ModuleData.CooledTray));
        }

        private bool IsVialInTray(string vial, string tray)
        {
            ModuleData module = FindTray(tray);
            int number;
            return module != null
                && int.TryParse((vial ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                && number >= 1 && number <= module.Capacity;
        }

        #endregion

        #region Runs

        public void DownloadMethod(string scriptName, IDictionary<string, DataValue> parameters, string methodScript)
        {
            lock (m_Lock)
            {
                m_MethodName = scriptName ?? "";
                m_MethodParameters = new Dictionary<string, string>();
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, DataValue> parameter in parameters)
                    {
                        m_MethodParameters[parameter.Key] = parameter.Value != null ? parameter.Value.Value : "";
                    }
                }
                m_MethodScript = methodScript ?? "";
            }
        }

        public bool StartRunWithVials(int firstVial, int lastVial, int repetition)
        {
            lock (m_Lock)
            {
                if (!CanStart())
                {
                    return false;
                }
                if (string.IsNullOrEmpty(m_MethodName))
                {
                    m_LastError = "No method downloaded";
                    return false;
                }
                ModuleData tray = m_Modules.Modules.Find(module => module.Kind == ModuleData.Tray);
                if (tray == null || firstVial < 1 || lastVial < firstVial || lastVial > tray.Capacity || repetition < 1)
                {
                    m_LastError = "Vials " + firstVial + " to " + lastVial + " can't be run" + (tray != null ? " from " + tray.ID : ": no tray");
                    return false;
                }
                List<SampleResultInfo> results = new List<SampleResultInfo>();
                for (int vial = firstVial; vial <= lastVial; vial++)
                {
                    for (int injection = 1; injection <= repetition; injection++)
                    {
                        results.Add(new SampleResultInfo { Vial = tray.ID + ":" + vial, Data = "Injected" });
                    }
                }
                StartRun("samples " + firstVial + " to " + lastVial, true, results);
                return true;
            }
        }

        public bool StartOfflineRun(string scriptName, IDictionary<string, DataValue> methodParameters, IDictionary<string, DataValue> sampleParameters, string methodScript, string[] vials, bool isGetResult, int repetition)
        {
            lock (m_Lock)
            {
                if (!CanStart())
                {
                    return false;
                }
                string message = Validate(scriptName, methodParameters, methodScript, false);
                bool isBarcode = scriptName == ReadBarcodeCommand && string.IsNullOrEmpty(methodScript);
                Dictionary<string, DataValue> all = new Dictionary<string, DataValue>();
                if (isBarcode && message.Length == 0)
                {
                    Merge(all, methodParameters);
                    Merge(all, sampleParameters);
                    message = Validate(scriptName, all, methodScript, true);
                }
                if (message.Length > 0)
                {
                    m_LastError = message;
                    return false;
                }

                List<SampleResultInfo> results = new List<SampleResultInfo>();
                if (isBarcode)
                {
                    if (m_Modules.GetModules(ModuleData.BarcodeReader).Count == 0)
                    {
                        m_LastError = "No barcode reader installed";
                        return false;
                    }
                    string tray = GetText(all, "tray");
                    string vial = GetText(all, "vial");
                    // A vial that is not in the tray has no readable label.
                    string barcode = IsVialInTray(vial, tray) ? "BC" + tray + vial.PadLeft(3, '0') : null;
                    results.Add(new SampleResultInfo { Vial = tray + ":" + vial, Data = barcode });
                }
                else
                {
                    string data = scriptName != null && scriptName.StartsWith(CommandPrefix) ? "Done" : "Injected";
                    foreach (string vial in vials ?? new string[0])
                    {
                        string name = ToVialName(vial);
                        if (name == null)
                        {
                            m_LastError = "Vial '" + vial + "' is not in a tray";
                            return false;
                        }
                        results.Add(new SampleResultInfo { Vial = name, Data = data });
                    }
                }
                StartRun(scriptName, false, results);
                return true;
            }
        }

        public bool RunFinish(ref string message, ref SampleResultInfo[] results)
        {
            lock (m_Lock)
            {
                if (m_IsRunning)
                {
                    return false;
                }
                message = m_LastRunMessage;
                results = (SampleResultInfo[])m_LastResults.Clone();
                return true;
            }
        }

        public bool StopRun()
        {
            lock (m_Lock)
            {
                if (!m_IsRunning)
                {
                    return false;
                }
                EndRun(StoppedMessage, new SampleResultInfo[0]);
                return true;
            }
        }

        private bool CanStart()
        {
            if (!m_IsAlive || m_IsProgramError)
            {
                return false;
            }
            if (m_IsRunning)
            {
                m_LastError = "Busy: running " + m_RunText;
                return false;
            }
            return true;
        }

        private static void Merge(Dictionary<string, DataValue> into, IDictionary<string, DataValue> values)
        {
            if (values != null)
            {
                foreach (KeyValuePair<string, DataValue> value in values)
                {
                    into[value.Key] = value.Value;
                }
            }
        }

        private static string GetText(IDictionary<string, DataValue> values, string name)
        {
            DataValue value;
            return values.TryGetValue(name, out value) && value != null && value.Value != null ? value.Value.Trim() : "";
        }

        /// <summary>
        /// "tray:n" of a vial given as "tray:n", or as a number in the first tray; null when the
        /// vial is not in that tray.
        /// </summary>
        private string ToVialName(string vial)
        {
            string text = (vial ?? "").Trim();
            int split = text.LastIndexOf(':');
            string tray;
            string number;
            if (split >= 0)
            {
                tray = text.Substring(0, split).Trim();
                number = text.Substring(split + 1).Trim();
            }
            else
            {
                ModuleData first = m_Modules.Modules.Find(module => module.Kind == ModuleData.Tray);
                tray = first != null ? first.ID : "";
                number = text;
            }
            return IsVialInTray(number, tray) ? tray + ":" + number : null;
        }

        private void StartRun(string text, bool isSequence, List<SampleResultInfo> results)
        {
            m_IsRunning = true;
            m_IsSequenceRun = isSequence;
            m_RunText = text;
            m_PendingResults = results.ToArray();
            m_LastError = "";
            int run = ++m_RunNumber;
            m_RunTimer = new Timer(state => FinishRun(run), null, m_RunMilliseconds, Timeout.Infinite);
        }

        private void FinishRun(int run)
        {
            lock (m_Lock)
            {
                // A stopped run's timer may still fire; it ends nothing.
                if (m_IsRunning && run == m_RunNumber)
                {
                    EndRun("", m_PendingResults);
                }
            }
        }

        private void EndRun(string message, SampleResultInfo[] results)
        {
            m_IsRunning = false;
            m_IsSequenceRun = false;
            m_LastRunMessage = message;
            m_LastResults = results;
            m_PendingResults = new SampleResultInfo[0];
            if (m_RunTimer != null)
            {
                m_RunTimer.Dispose();
                m_RunTimer = null;
            }
        }

        #endregion

        #region Clients and maintenance lock

        public void AddClientMonitor(string clientID, eMonitorType type)
        {
            lock (m_Lock)
            {
                KeyValuePair<string, eMonitorType> monitor = new KeyValuePair<string, eMonitorType>(clientID, type);
                if (!m_Monitors.Contains(monitor))
                {
                    m_Monitors.Add(monitor);
                }
            }
        }

        public void RemoveClientMonitor(string clientID, eMonitorType type)
        {
            lock (m_Lock)
            {
                m_Monitors.Remove(new KeyValuePair<string, eMonitorType>(clientID, type));
            }
        }

        public void SetClientAlive(string clientID)
        {
            lock (m_Lock)
            {
                m_ClientAliveTimes[clientID ?? ""] = DateTime.Now;
            }
        }

        public bool IsVirtualTerminalConnected()
        {
            lock (m_Lock)
            {
                return m_IsTerminalConnected;
            }
        }

        public bool SetVirtualTerminalConnected(bool isConnected)
        {
            lock (m_Lock)
            {
                if (isConnected && m_IsTerminalConnected)
                {
                    return false;
                }
                m_IsTerminalConnected = isConnected;
                return true;
            }
        }

        #endregion

        #region Availability

        public bool IsConnected()
        {
            return IsAlive;
        }

        public bool IsSameModelConnected(string address, int port, string model)
        {
            lock (m_Lock)
            {
                return m_IsAlive && model == m_Model && address == m_InstrumentAddress?.ToString() && port == m_InstrumentPort;
            }
        }

        /// <summary>
        /// True when the model is this server's and the instrument's address takes a TCP
        /// connection within 2 seconds.
        /// </summary>
        public bool CheckAvailability(string address, int port, string model)
        {
            if (model != Model || string.IsNullOrEmpty(address))
            {
                return false;
            }
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connecting = client.BeginConnect(address, port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(2000))
                    {
                        return false;
                    }
                    client.EndConnect(connecting);
                    return client.Connected;
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogMessage("TriPlusIIServerStandIn::CheckAvailability - " + ex.Message);
                return false;
            }
        }

        #endregion

        private static string FromBytes(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            return Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        }
    }
}
