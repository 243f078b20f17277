/*
 * Drives a method editor view by keeping the current method in m_method and moving it between the
 * view, COM storage, files and templates, and by talking to the instrument service through
 * VirtualInstrumentManager. The loading paths (New, Open, Load and LoadCustomMethod) build or read
 * a TriPlusIIMethodData, attach ConfigurationData and AppEnvironment, fill in instrument data for
 * custom methods and then call the view's Initialize. The saving paths first pull the view's edits
 * back into m_method through SaveUI or SaveData. The view must exist before most members are
 * called, whether it comes from CreateVisual, SetVisual or the MethodEditorView property, and
 * VirtualInstrumentManager should be assigned before that because it is handed to the view.
 * Initialize subscribes to two per-instance custom events, the finalizer unsubscribes them, and
 * their shared handler reads method scripts from the instrument service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Brimerel.TriPlusII.Interfaces;
using Brimerel.TriPlusII.Utilities;
using Brimerel.TriPlusII.Views;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Common;

using Brimerel.GCMS.Win32;
using System.IO;
using Brimerel.TriPlusII.Services;


namespace Brimerel.TriPlusII.Managers
{
    /// <summary>
    /// This class defines the Method Editor.
    /// </summary>
    public class MethodEditorManager
    {
        /// <summary>
        /// The view that shows and edits the method. Most members dereference it directly, so it
        /// must be set before they run.
        /// </summary>
        MethodEditorView m_MethodEditorView = null;
        /// <summary>
        /// The current method. Loading paths replace it with a new object, and saving paths replace
        /// it with the view's DataInfo.
        /// </summary>
        TriPlusIIMethodData m_method = null;

        /// <summary>
        /// Gateway to the instrument service. It is handed to the view when the view is created or
        /// assigned, so set it before those calls.
        /// </summary>
        public VirtualInstrumentManager VirtualInstrumentManager;

        /// <summary>
        /// Guards SubscribeEvent and UnsubscribeEvent, so each event is subscribed at most once and
        /// is removed only if it was added.
        /// </summary>
        bool isSubscribed = false;

        /// <summary>
        /// Attached to every method this class builds or loads. Its TriPlusType picks the device
        /// name used in captions, dialogs and printouts.
        /// </summary>
        public TriPlusIIConfigurationData ConfigurationData = new TriPlusIIConfigurationData();
        public AppEnvironment AppEnvironment = new AppEnvironment();
        public string UserName = "";
        /// <summary>
        /// Chooses the branch SaveWithAuditTrail takes. SaveMethodAs and SaveMethodAsWithDialog
        /// record audit data, and any other value saves without touching it.
        /// </summary>
        public eAuditTrailID AuditTrailID;
        public string HelpFileName = "";
        public IDictionary<string, String> HelpTopicIDDic = new Dictionary<string, String>();
        public bool IsProcessOnHelpRequested;
        /// <summary>
        /// These three dialogs are created on first use and reused on later calls.
        /// </summary>
        TriPlusII.Views.AuditCommentDialog m_AuditCommentDialog = null;
        TriPlusII.Views.LoadTemplateDialog m_TemplateDialog = null;
        TriPlusII.Views.SaveTemplateDialog m_SaveTemplateDialog = null;

        /// <summary>
        /// Unlike the template dialogs, this one is disposed and set back to null at the end of
        /// each selection call.
        /// </summary>
        SampleSelectionDialog sampleSelectionDlg = null;
        public MethodEditorManager()
        {
        }
        /// <summary>
        /// Runs on the finalizer thread when the object is collected. It removes the two event
        /// subscriptions made by Initialize, if they exist.
        /// </summary>
        ~MethodEditorManager()
        {
            UnsubscribeEvent();
        }
        /// <summary>
        /// Subscribes to this instance's custom events. AppEnvironment should already hold its
        /// final InstID and ViewID, because they form the event names.
        /// </summary>
        public void Initialize()
        {
            SubscribeEvent();
        }
        /// <summary>
        /// Falls back to "TriPlus Autosampler" only when ConfigurationData is null. From instance 2
        /// upward the number is appended: InstanceID 3 gives the device name followed by " (3)",
        /// while instances 0 and 1 get the bare name.
        /// </summary>
        public string DeviceName
        {
            get
            {
                string name = "TriPlus Autosampler";
                if (ConfigurationData != null)
                {
                    name = GenericUtilities.GetDeviceName(ConfigurationData.TriPlusType);
                }
                if (AppEnvironment.InstanceID >= 2)
                {
                    return name + " (" + AppEnvironment.InstanceID.ToString() + ")";
                }
                else
                {
                    return name;
                }
            }
        }
        /// <summary>
        /// Setting a method attaches the manager's AppEnvironment and ConfigurationData to it, so
        /// the value must not be null. A custom method also receives instrument data and parameter
        /// definitions, and an existing view is reinitialized with it.
        /// </summary>
        public TriPlusIIMethodData MethodData
        {
            get { return m_method; }
            set
            {
                m_method = value;
                m_method.AppEnvironment = AppEnvironment;
                m_method.Configuration = ConfigurationData;
                if (m_method.IsCustomMethod())
                {
                    VirtualInstrumentManager .GetInstrumentData(ref m_method);
                    VirtualInstrumentManager.GetParameterDefinitions(ref m_method);
                }
                if (m_MethodEditorView != null)
                {
                    m_MethodEditorView.Initialize(m_method, true);
                }
            }
        }
        
        /// <summary>
        /// Returns the view's current UI data, which may include edits that SaveData has not yet
        /// committed. It throws a null reference exception when no view is set.
        /// </summary>
        public TriPlusIIMethodData UIMethodData { get { return m_MethodEditorView.UIDataInfo; } }

        /// <summary>
        /// Assigning a view passes it the current VirtualInstrumentManager but does not initialize
        /// it with m_method.
        /// </summary>
        public MethodEditorView MethodEditorView
        {
            get { return m_MethodEditorView; }
            set
            {
                m_MethodEditorView = value;
                if (m_MethodEditorView != null)
                {
                    m_MethodEditorView.VirtualInstrumentManager = VirtualInstrumentManager;
                }
            }
        }
        /// <summary>
        /// Asks the view first, then the stored method, and returns None when neither exists.
        /// </summary>
        public eWorkingMode GetCurrentWorkingMode()
        {
            if (MethodEditorView != null)
            {
                return MethodEditorView.GetCurrentWorkingMode();
            }
            else if (m_method != null)
            {
                return m_method.WorkingMode;
            }
            return eWorkingMode.None;           
        }
        /// <summary>
        /// Builds a new view, copies the environment and help settings into it and initializes it.
        /// It then reparents the view's window under hParent with the Win32 SetParent call. Reading
        /// Handle forces the window to be created, so the returned handle is valid. No method is
        /// given to the view here; New, Open or Load must follow.
        /// </summary>
        public IntPtr CreateVisual(IntPtr hParent)
        {            
            m_MethodEditorView = new MethodEditorView();
            m_MethodEditorView.AppEnvironment = AppEnvironment;
            m_MethodEditorView.VirtualInstrumentManager = VirtualInstrumentManager;
            m_MethodEditorView.IsProcessOnHelpRequested = IsProcessOnHelpRequested;
            m_MethodEditorView.HelpFileName = HelpFileName;
            m_MethodEditorView.HelpTopicIDDic = HelpTopicIDDic;
            m_MethodEditorView.Initialize();
            IntPtr childHandle = m_MethodEditorView.Handle;

            User32.SetParent(childHandle, hParent);
            
            return childHandle;
        }
        /// <summary>
        /// Adopts an existing control by its window handle. The handle must belong to a
        /// MethodEditorView; otherwise the cast yields null and the next assignment throws.
        /// </summary>
        public void SetVisual(IntPtr handle) 
        {
            m_MethodEditorView = Control.FromHandle(handle) as MethodEditorView;
            m_MethodEditorView.AppEnvironment = AppEnvironment;
            m_MethodEditorView.VirtualInstrumentManager = VirtualInstrumentManager;
            m_MethodEditorView.Initialize();
        }
        /// <summary>
        /// Starts an empty method. A custom method receives instrument data and parameter
        /// definitions before the view shows it, and the view must already exist.
        /// </summary>
        public void New()
        {
            m_method = new TriPlusIIMethodData();
            m_method.Configuration = ConfigurationData;
            m_method.AppEnvironment = AppEnvironment;
            if (m_method.IsCustomMethod())
            {
                VirtualInstrumentManager.GetInstrumentData(ref m_method);
                VirtualInstrumentManager.GetParameterDefinitions(ref m_method);
            }
            m_MethodEditorView.Initialize(m_method, true);
           
        }
        /// <summary>
        /// Reads the method from the COM storage and shows it. On a null result it logs and throws
        /// an IOException whose text depends on TriPlusType. In that case the release at the end is
        /// not reached.
        /// </summary>
        public void Open(IStorage storage)
        {
            m_method = MethodUtility.LoadMethod<TriPlusIIMethodData>(storage);
            if (m_method != null)
            {
                m_method.Configuration = ConfigurationData;
                m_method.AppEnvironment = AppEnvironment;
                if (m_method.IsCustomMethod())
                {
                    VirtualInstrumentManager.GetInstrumentData(ref m_method);
                    VirtualInstrumentManager.GetParameterDefinitions(ref m_method);
                }
                m_MethodEditorView.Initialize(m_method, true);
            }
            else
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "IComponentInterface2:Open - Failed to open the document");
                if (ConfigurationData.TriPlusType == (int)TriPlusType.TriPlusRSH)
                {
                    throw new IOException("TriPlus RSH - Failed to open the document");
                }
                else
                {
                    throw new IOException("TriPlus 100 LS - Failed to open the document");
                }

            }
            // Decrements the runtime callable wrapper's reference count on storage. Once that
            // count reaches zero, the caller can no longer use the wrapper.
            Marshal.ReleaseComObject(storage);
        }
        public bool SaveUI(bool isCheckValidate)
        {
            // When validation fails, nothing is taken from the view, m_method keeps its
            // previous contents and false is returned.
            if ((isCheckValidate) && (!CanBeSaved()))
            {
                return false;
            }
            // SaveData runs before DataInfo is read, which is the same order every save path here
            // follows.
            m_MethodEditorView.SaveData();
            m_method = m_MethodEditorView.DataInfo;
            return true;
        }
        public void Save(IStorage storage)
        {
            // Both the binary and the text form are written to the same storage. A method that
            // fails validation, or either failure, throws, and the storage is released only after
            // both succeed.
            if (SaveUI(true) == false)
            {
                throw new IOException(ResourceUtility.GetString("Manager_CannotSaveData"));
            }
            // The binary form is written before the text form. A text failure therefore throws
            // after the binary write has already returned true.
            if (MethodUtility.SaveMethod<TriPlusIIMethodData>(storage, m_method) == false)
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "IComponentInterface2:Open - Can't save data");
                throw new IOException(ResourceUtility.GetString("Manager_CannotSaveData"));
            }
            if (MethodUtility.SaveMethodText<TriPlusIIMethodData>(storage, m_method) == false)
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "IComponentInterface2:Open - Can't save text data");
                throw new IOException(ResourceUtility.GetString("Manager_CannotSaveTextData"));
            }
            Marshal.ReleaseComObject(storage);
        }
        /// <summary>
        /// Calls the four-argument overload with no instrument objects, so MethodObjects stays as
        /// LoadTemplate leaves it.
        /// </summary>
        public bool Load(string fileName, bool isLoadTemplate, bool IsStandardTemplateOnly)
        {
            return Load(fileName, isLoadTemplate, IsStandardTemplateOnly, null);
        }
        /// <summary>
        /// Fills m_method from the template file through LoadTemplate. On failure it shows an error
        /// box captioned with DeviceName, logs the message and returns false. On success, a custom
        /// method gets instrument data and definitions, objectData replaces MethodObjects when it
        /// is given, and the configuration and environment are attached before the view is
        /// reinitialized.
        /// </summary>
        public bool Load(string fileName, bool isLoadTemplate, bool IsStandardTemplateOnly, TriPlusIIInstObjectData objectData)
        {
            bool ret = true;
            try
            {
                if (TriPlusIIMethodData.LoadTemplate(fileName, objectData, ref m_method) == false)
                {
                    ret = false;
                    string msg = ResourceUtility.GetString("Manager_CannotLoadFile");
                    MessageBox.Show(msg, DeviceName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + 
                        "IComponentInterface2:Load - " + msg);
                }
                else
                {
                    if (m_method.IsCustomMethod())
                    {
                        VirtualInstrumentManager.GetInstrumentData(ref m_method);
                        VirtualInstrumentManager.GetParameterDefinitions(ref m_method);
                    }
                    if (objectData != null)
                    {
                        m_method.MethodObjects = objectData;
                    }
                    m_method.Configuration = ConfigurationData;
                    m_method.AppEnvironment = AppEnvironment;
                    
                    m_MethodEditorView.Initialize(m_method, true);
                }
            }
            catch (Exception ex)
            {
                // An exception during loading is logged and reports false, as a LoadTemplate
                // failure does.
                ret = false;
                LogUtility.LogError(ex);
            }
            return ret;
        }
        /// <summary>
        /// Commits the view's edits with validation, creates the target folder and writes the file.
        /// It returns false when validation fails or on any exception. The IOException thrown for a
        /// failed write is caught by this method's own handler, logged and turned into false.
        /// </summary>
        public bool Save(string fileName)
        {
            try
            {
                if (SaveUI(true) == false)
                {
                    return false;
                }

                FileUtility.CreateDirectory(Path.GetDirectoryName(fileName));
                if (MethodUtility.Save<TriPlusIIMethodData>(fileName, m_method) == false)
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "MethodEditorManager:Save() - Can't save data");
                    throw new IOException(ResourceUtility.GetString("Manager_CannotSaveData"));
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Saves to a file and adds audit trail data when AuditTrailID is SaveMethodAs or
        /// SaveMethodAsWithDialog. It returns false if validation fails, if the comment dialog is
        /// cancelled, or if anything throws, including the IOException raised for a failed write.
        /// </summary>
        public bool SaveWithAuditTrail(string fileName, string headerPara, string headerValue, string headerComment)
        {
            try
            {
                if (CanBeSaved() == false)
                {
                    return false;
                }
                TriPlusIIMethodData uiMethod = m_MethodEditorView.UIDataInfo;

                // This copy is taken before SaveData runs below, and it is later passed to
                // AddTrailData alongside the committed method.
                TriPlusIIMethodData uiMethodData = m_MethodEditorView.DataInfo.Clone() as TriPlusIIMethodData;
                if (AuditTrailID == eAuditTrailID.SaveMethodAsWithDialog || AuditTrailID == eAuditTrailID.SaveMethodAs)
                {
                    // With a header parameter, the audit list is cleared and then holds exactly
                    // one entry built from UserName and the three header values. No comment dialog
                    // or script lookup takes place in this branch.
                    if (!string.IsNullOrEmpty(headerPara))
                    {
                        m_MethodEditorView.SaveData();
                        m_method = m_MethodEditorView.DataInfo;
                        m_method.AuditTrailData.DataList.Clear();
                        m_method.AuditTrailData.Add(UserName, headerPara, headerValue, headerComment);
                    }
                    else
                    {
                        // The comment stays empty for SaveMethodAsWithDialog, because only
                        // SaveMethodAs asks the user for one.
                        string comment = "";
                        if (AuditTrailID == eAuditTrailID.SaveMethodAs)
                        {
                            if (m_AuditCommentDialog == null)
                            {
                                m_AuditCommentDialog = new AuditCommentDialog();
                                m_AuditCommentDialog.StartPosition = FormStartPosition.CenterScreen;
                                m_AuditCommentDialog.DeviceName = GenericUtilities.GetDeviceName(m_method.Configuration.TriPlusType);
                            }
                            // Cancelling the dialog returns false before SaveData runs, so
                            // m_method is not replaced and nothing is written.
                            if (m_AuditCommentDialog.ShowDialog() == DialogResult.OK)
                            {
                                comment = m_AuditCommentDialog.MainControl.Text;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        m_MethodEditorView.SaveData();
                        m_method = m_MethodEditorView.DataInfo;
                        m_method.AuditTrailData.UserName = UserName;
                        m_method.AuditTrailData.Comment = comment;

                        string methodDescription = "";
                        string scriptName = "";
                        IDictionary<string, TriPlusIIParameterDefinition> parameterDefinitions = null;
                        // Without a service proxy, parameterDefinitions stays null and AddTrailData
                        // receives no script definitions.
                        if (VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy != null)
                        {
                            parameterDefinitions = VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.ReadMethodScript(m_method.GetScripName(), "", ref scriptName, ref methodDescription);
                        }
                        // AddTrailData receives the copy taken before SaveData, together with the
                        // script's parameter definitions.
                        m_method.AddTrailData(uiMethodData, parameterDefinitions);
                    }
                }
                else
                {
                    // Any other AuditTrailID commits the view and saves with the audit data left
                    // as it is.
                    m_MethodEditorView.SaveData();
                    m_method = m_MethodEditorView.DataInfo;
                }

                if (MethodUtility.Save<TriPlusIIMethodData>(fileName, m_method) == false)
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "MethodEditorManager:Save() - Can't save data");
                    throw new IOException(ResourceUtility.GetString("Manager_CannotSaveData"));
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
            return true;
        }
        public bool IsModified()
        {
            return m_MethodEditorView.IsModified();

        }
        /// <summary>
        /// Delegates to the view and discards its error message. Use the ref overload when the
        /// reason is needed.
        /// </summary>
        public bool CanBeSaved()
        {
            string errMsg = null;
            return CanBeSaved(ref errMsg);
        }

        public bool CanBeSaved(ref string errMsg)
        {
            return m_MethodEditorView.CanBeSaved(ref errMsg);

        }
        /// <summary>
        /// Loads a method from storage only to read the first injector's sample volume. The loaded
        /// method replaces m_method without reinitializing the view. Any failure, including a null
        /// load that makes the property access throw, yields a volume of 0.5 and the error status;
        /// otherwise the OK status is returned.
        /// </summary>
        public uint GetInjectionVolumeFromMethod(IStorage storage, out double dVolume)
        {
            try
            {
                m_method = MethodUtility.LoadMethod<TriPlusIIMethodData>(storage);
                dVolume = m_method.FirstInjectorData.SampleVolume;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                dVolume = 0.5;
                return (uint)ePALCommunicationErrorStatus.PAL_COMM_STATUS_ERR;
            }
           
            return (uint)ePALCommunicationErrorStatus.PAL_COMM_STATUS_OK;
        }

        /// <summary>
        /// Refreshes m_method's instrument data, passes it to the view and opens the view's sampler
        /// module editor. Exceptions are only logged.
        /// </summary>
        public void EditSamplerModule()
        {
            try
            {
                VirtualInstrumentManager.GetInstrumentData(ref m_method);
                m_MethodEditorView.UpdateMethodData(m_method);
                m_MethodEditorView.EditSamplerModule();
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
        /// <summary>
        /// Replaces m_method with a new custom-mode method built from the given script and
        /// parameters, then shows it. m_method is replaced before any step that can throw, so a
        /// later failure leaves a partly built method in place, with the error only logged. A null
        /// parameters map skips SetParameters.
        /// </summary>
        public void LoadCustomMethod(IDictionary<string, TriPlusIIParameterDefinition> parameters, string scripName, string methodDescription, string methodScript)
        {
            try
            {
                m_method = new TriPlusIIMethodData();
                m_method.WorkingMode = eWorkingMode.Custom;
                m_method.Configuration = ConfigurationData;
                m_method.AppEnvironment = AppEnvironment;
                VirtualInstrumentManager.GetInstrumentData(ref m_method);
                m_method.MethodDescription = methodDescription;
                if (parameters != null)
                {
                    m_method.SetParameters(parameters);
                }

                m_method.MethodScriptName= scripName;
                m_method.MethodScript = methodScript;
                m_MethodEditorView.Initialize(m_method, true);
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Works like LoadCustomMethod, except that a non-null data packet is first stored in
        /// MethodEditorData, before SetParameters applies the parameter map.
        /// </summary>
        public void LoadCustomMethod2(byte[] dataPacketParameters, IDictionary<string, TriPlusIIParameterDefinition> parameters, string scripName, string methodDescription, string methodScript)
        {
            try
            {
                m_method = new TriPlusIIMethodData();
                m_method.WorkingMode = eWorkingMode.Custom;
                m_method.Configuration = ConfigurationData;
                m_method.AppEnvironment = AppEnvironment;
                VirtualInstrumentManager.GetInstrumentData(ref m_method);
                m_method.MethodDescription = methodDescription;
                if (dataPacketParameters != null)
                {
                    m_method.MethodEditorData = dataPacketParameters;
                }
                if (parameters != null)
                {
                    m_method.SetParameters(parameters);
                }

                m_method.MethodScriptName = scripName;
                m_method.MethodScript = methodScript;
                m_MethodEditorView.Initialize(m_method, true);
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        public void GetMethodFromAS()
        {
            try
            {
                VirtualInstrumentManager.IsInstrumentAlive();
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
        /// <summary>
        /// Downloads the view's current UI data (script name, parameters and script) to the
        /// instrument. It returns quietly when the instrument is not alive or no view exists, and
        /// any exception is only logged.
        /// </summary>
        public void SendMethodToAS()
        {
            try
            {
                if (VirtualInstrumentManager.IsInstrumentAlive() == false)
                {
                    return;
                }
                else if (m_MethodEditorView == null)
                {
                    return;
                }
                TriPlusIIMethodData tmpMethod = m_MethodEditorView.UIDataInfo;
                IDictionary<string, DataValue> parameters = tmpMethod.GetMethodParameters();
                VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.DownloadMethod(tmpMethod.GetScripName(), parameters, tmpMethod.MethodScript);            
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
        /// <summary>
        /// Returns true without checking anything when the instrument is not alive or no view
        /// exists. Otherwise the view's local check runs first, with isOverride passed to it. If
        /// that check fails, false is returned and the instrument is not asked.
        /// </summary>
        public bool ValidateMethod( bool isShowValidMessage, bool isOverride)
        {
            bool ret = true;
            try
            {
                if (VirtualInstrumentManager.IsInstrumentAlive() == false)
                {
                    return ret;
                }
                else if (m_MethodEditorView == null)
                {
                    return ret;
                }
                string currentMethodScriptName = null;
                if (!m_MethodEditorView.ValidateData(isOverride, ref currentMethodScriptName))
                {
                    return false;
                }
                TriPlusIIMethodData tmpMethod = m_MethodEditorView.UIDataInfo;
                IDictionary<string, DataValue> parameters = tmpMethod.GetMethodParameters();
                
                string errorMsg = "";
                Cursor oldCursor = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                // A failing service call is treated like a validation error: its message becomes
                // errorMsg, so the user sees it and the result is false.
                try
                {
                    //start validation.
                    errorMsg = VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.ValidateMethod2(tmpMethod.GetScripName(), parameters, tmpMethod.MethodScript);
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    LogUtility.LogError(ex);
                }
                finally
                {
                    // Restores the cursor whether or not the service call throws.
                    Cursor.Current = oldCursor;
                }
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    ret = false;
                    // The message text starts with the device name without the instance number,
                    // while the caption uses DeviceName, which may carry it.
                    MessageBox.Show(GenericUtilities.GetDeviceName(ConfigurationData.TriPlusType) + " - " + errorMsg, DeviceName);
                }
                else if (isShowValidMessage)
                {
                    MessageBox.Show(ResourceUtility.GetString("ValidateMethod_Valid"), DeviceName);
                }
            }
            catch (Exception ex)
            {
                ret = false;
                LogUtility.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Passes only messages numbered 0x0100 through 0x0109, the Win32 keyboard messages such as
        /// WM_KEYDOWN and WM_CHAR, to the view for preprocessing and returns the view's answer.
        /// Every other message, and any exception, gives false.
        /// </summary>
        public bool CompPreTranslate(ref System.Windows.Forms.Message msg)
        {
            try
            {
                User32.WindowMessage nMessageID = (User32.WindowMessage)msg.Msg;

                if (((int)nMessageID >= 0x0100) && ((int)nMessageID <= 0x0109))
                {
                    return m_MethodEditorView.PreProcessMessage(ref msg);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Prints one page of the view's current UI data. Nothing is printed when that data fails
        /// CanBePrinted.
        /// </summary>
        public void Print(IntPtr hDC, ref System.Drawing.Rectangle rect, int pageNumber)
        {
            try
            {
                if (this.CanBePrinted() == false)
                {
                    return;
                }
                TriPlusIIMethodData method = m_MethodEditorView.UIDataInfo;
                this.Print(hDC, ref rect, pageNumber, method);

            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }

        }

        /// <summary>
        /// Counts pages from the view's UI data. It returns 0 when the data fails CanBeSaved or
        /// when an exception occurs.
        /// </summary>
        public int PageCount()
        {
            try
            {
                if (this.CanBeSaved() == false)
                {
                    return 0;
                }
                TriPlusIIMethodData method = m_MethodEditorView.UIDataInfo;
                return this.PageCount(method);

            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return 0;           
        }
        /// <summary>
        /// Uses the height of "0" in the device context's current font as the line height. Row 0
        /// holds the title, rows 1 and 2 are blank, and rows 3 to 50 hold up to 48 method text
        /// lines.
        /// </summary>
        public void Print(IntPtr hDC, ref System.Drawing.Rectangle rect, int pageNumber, TriPlusIIMethodData method)
        {
            GDI32.Size sizeX = new GDI32.Size();
            try
            {
                GDI32.GetTextExtentPoint32(hDC, "0", 1, ref sizeX);
                string devName = "";
                if (AppEnvironment.InstanceID >= 2)
                {
                    devName = GenericUtilities.GetDeviceName(ConfigurationData.TriPlusType) + " (" + AppEnvironment.InstanceID.ToString() + ")";
                }
                else
                {
                    devName = GenericUtilities.GetDeviceName(ConfigurationData.TriPlusType);
                }
                // The title is the device name with its instance suffix, followed by " Method - "
                // and the working mode text.
                string strLine = devName + " Method - " + EnumToStringUtility.EnumToString(method.WorkingMode);

                GDI32.TextOut(hDC, rect.X, rect.Y, strLine, strLine.Length);
                strLine = string.Empty;
                GDI32.TextOut(hDC, rect.X, rect.Y + (sizeX.cy), strLine, strLine.Length);
                GDI32.TextOut(hDC, rect.X, rect.Y + (sizeX.cy * 2), strLine, strLine.Length);

                IList<string> list = method.GetMethodText();
                int LINE_OF_ONE_PAGE = 48;  //maxmium lines for one page.
                for (int i = 0; i < LINE_OF_ONE_PAGE; i++)
                {
                    int index = (pageNumber - 1) * LINE_OF_ONE_PAGE + i;
                    if(index<0 ||index>= list.Count)
                    {
                        break;
                    }
                    strLine = list[index];
                    GDI32.TextOut(hDC, rect.X, rect.Y + (sizeX.cy * (3 + i)), strLine, strLine.Length);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Must use the same 48 lines per page as Print, so that the page count matches the pages
        /// Print can fill.
        /// </summary>
        public int PageCount(TriPlusIIMethodData method)
        {
            try
            {
                int LINE_OF_ONE_PAGE = 48;  //maxmium lines for one page.
                // For example, 100 text lines give 99/48 = 2, plus 1, so 3 pages, and 48 lines fill
                // 1 page. An empty text still gives 1 page, which holds only the header.
                return ((method.GetMethodText().Count - 1) / LINE_OF_ONE_PAGE) + 1;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return 0;

        }
        /// <summary>
        /// Printing is allowed exactly when saving is. An exception gives false.
        /// </summary>
        public bool CanBePrinted()
        {
            try
            {
                return this.CanBeSaved();
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return false;

        }

        /// <summary>
        /// Shows the template dialog after initializing it with a fresh method that carries the
        /// current UI working mode, the configuration, the environment and instrument data. It
        /// returns true only if the user confirms, the chosen file name is not empty and Load
        /// succeeds. The result of Clone on the dialog's instrument objects becomes the loaded
        /// method's MethodObjects.
        /// </summary>
        public bool LoadMethodTemplate(bool ButtonCancelEnable, bool IsStandardTemplateOnly)
        {
            bool ret = false;
            try
            {
                if (m_TemplateDialog == null)
                {
                    m_TemplateDialog = new LoadTemplateDialog();
                    m_TemplateDialog.StartPosition = FormStartPosition.CenterScreen;
                }
                m_TemplateDialog.ButtonCancelEnable = ButtonCancelEnable;
                m_TemplateDialog.MainControl.IsStandardTemplateOnly = IsStandardTemplateOnly;
                TriPlusIIMethodData method = new TriPlusIIMethodData();
                // UIMethodData reads the view, so a view must exist before this call.
                method.WorkingMode = UIMethodData.WorkingMode;
                method.Configuration = ConfigurationData;
                method.AppEnvironment = AppEnvironment;
                VirtualInstrumentManager.GetInstrumentData(ref method);

                m_TemplateDialog.Initialize(method);
                m_TemplateDialog.ShowDialog();
                if (m_TemplateDialog.DialogResult == DialogResult.OK)
                {
                    string data = m_TemplateDialog.MainControl.GetData();
                    LogUtility.LogMessage("MethodEditorManager:LoadMethodTemplate - Template file name:" + data);
                    if (string.IsNullOrEmpty(data) == false)
                    {
                        ret = Load(data, false, IsStandardTemplateOnly, m_TemplateDialog.GetData().MethodObjects.Clone() as TriPlusIIInstObjectData);
                    }
                }               
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Shows the save template dialog with the view's DataInfo. On OK it writes to the chosen
        /// file through Save(string), which validates the data, creates the folder and logs its own
        /// failures.
        /// </summary>
        public void SaveMethodTemplate()
        {
            try
            {
                if (m_SaveTemplateDialog == null)
                {
                    m_SaveTemplateDialog = new SaveTemplateDialog();
                    m_SaveTemplateDialog.DeviceName = GenericUtilities.GetDeviceName(ConfigurationData.TriPlusType);
                    m_SaveTemplateDialog.StartPosition = FormStartPosition.CenterScreen;
                }
                m_SaveTemplateDialog.Initialize(MethodEditorView.DataInfo);
                m_SaveTemplateDialog.ShowDialog();
                if (m_SaveTemplateDialog.DialogResult == DialogResult.OK)
                {
                    string fileName = m_SaveTemplateDialog.GetData();                   
                    Save(fileName);
                }               
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }
        /// <summary>
        /// Delegates to the byte-array variant of the selection dialog, whose return value is the
        /// OK status in every case.
        /// </summary>
        public uint VisualizeList(out string[] strVials, out int[] nVialTypes)
        {
            return this.OpenSelectionDialog(out strVials, out nVialTypes);
        }
        /// <summary>
        /// These four checks read MethodData, so a method must be loaded or created first.
        /// </summary>
        public bool IsSPME()
        {
            return MethodData.IsSPME();
        }
        public bool IsSPMEArrow()
        {
            return MethodData.IsSPMEArrow();
        }
        public bool IsHS()
        {
            return MethodData.IsHS();
        }
        public bool IsLC()
        {
            return MethodData.IsLC();
        }

        #region Call TriPlus Instrument Server - 1
        /// <summary>
        /// Shows the sample selection dialog, filled from the module configuration bytes read from
        /// the service. The outputs start as empty arrays and are filled only when the user
        /// confirms, and no dialog is shown when the instrument is not alive. The OK status is
        /// returned in every case, including errors, which are only logged.
        /// </summary>
        uint OpenSelectionDialog(out string[] strVials, out int[] nVialTypes)
        {
            strVials = new string[0];
            nVialTypes = new int[0];
            try
            {
                if (VirtualInstrumentManager.IsInstrumentAlive())
                {                   
                    if (sampleSelectionDlg == null)
                    {
                        sampleSelectionDlg = new SampleSelectionDialog();
                        sampleSelectionDlg.StartPosition = FormStartPosition.CenterScreen;
                    }
                    UIUtility.ShowProgressUI();
                    Cursor oldCursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    try
                    {
                        // If reading the configuration fails, the error is logged and the dialog
                        // is still shown without SetData having been called.
                        byte[] readData = VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.GetModuleConfiguration();
                        sampleSelectionDlg.SetData(readData);
                    }
                    catch (Exception ex)
                    {
                        LogUtility.LogError(ex);
                    }
                    finally
                    {
                        Cursor.Current = oldCursor;
                        UIUtility.HideProgressUI();
                    }
                    sampleSelectionDlg.ShowDialog();
                    if (sampleSelectionDlg.DialogResult == DialogResult.OK)
                    {
                        sampleSelectionDlg.GetSelectedSamples(out strVials, out nVialTypes);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            finally
            {
                // The dialog is disposed and dropped after every call, so the null check above
                // always builds a fresh one and no earlier selection state survives.
                if (sampleSelectionDlg != null)
                {
                    sampleSelectionDlg.Dispose();
                }
                sampleSelectionDlg = null;
            }
            return (uint)(ePALCommunicationErrorStatus.PAL_COMM_STATUS_OK);
        }
        #endregion

        #region Call TriPlus Instrument Server - 2
        /// <summary>
        /// Follows the same flow as OpenSelectionDialog, but the configuration arrives as an XML
        /// string.
        /// </summary>
        uint OpenSelectionDialog2(out string[] strVials, out int[] nVialTypes)
        {
            strVials = new string[0];
            nVialTypes = new int[0];
            try
            {
                if (VirtualInstrumentManager.IsInstrumentAlive())
                {
                    if (sampleSelectionDlg == null)
                    {
                        sampleSelectionDlg = new SampleSelectionDialog();
                        sampleSelectionDlg.StartPosition = FormStartPosition.CenterScreen;
                    }
                    UIUtility.ShowProgressUI();
                    Cursor oldCursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    try
                    {   
                        string v = VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.GetModuleConfiguration2();
                        XmlDocument doc = null;
                        // A null or empty string leaves doc null, and that null is passed to
                        // SetData.
                        if (string.IsNullOrEmpty(v) == false)
                        {
                            doc = new XmlDocument();
                            // With no resolver set, LoadXml does not fetch external resources such
                            // as DTDs that the text refers to.
                            doc.XmlResolver = null;
                            doc.LoadXml(v);
                        }
                        sampleSelectionDlg.SetData(doc); 
                    }
                    catch (Exception ex)
                    {
                        LogUtility.LogError(ex);
                    }
                    finally
                    {
                        Cursor.Current = oldCursor;
                        UIUtility.HideProgressUI();
                    }
                    

                    sampleSelectionDlg.ShowDialog();
                    if (sampleSelectionDlg.DialogResult == DialogResult.OK)
                    {
                        sampleSelectionDlg.GetSelectedSamples(out strVials, out nVialTypes);
                    }                    
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            finally
            {
                if (sampleSelectionDlg != null)
                {
                    sampleSelectionDlg.Dispose();
                }
                sampleSelectionDlg = null;
            }

            return (uint)(ePALCommunicationErrorStatus.PAL_COMM_STATUS_OK);
        }
        #endregion
        #region Events

        /// <summary>
        /// Each event name ends with InstID and ViewID as text; for example, InstID 1 and ViewID 2
        /// give "EVENT_METHOD_EDITOR_ReadMethodScripRequested12". Each editor instance therefore
        /// listens under its own names.
        /// </summary>
        private void SubscribeEvent()
        {
            if (isSubscribed == false)
            {
                string str = "MethodEditorManager:SubscribeEvent - InstID:" + this.AppEnvironment.InstID + " ViewID:" + this.AppEnvironment.ViewID;
                LogUtility.LogMessage(str);


                string eventName1 = "EVENT_METHOD_EDITOR_ReadMethodScripRequested" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString();
                EventUtility.SubscribeEvent(eEventType.Custom, eventName1, OnCustomEvent);
                string eventName2 = "EVENT_METHOD_EDITOR_GetMethodParametersFromInstrumentRequested" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString();
                EventUtility.SubscribeEvent(eEventType.Custom, eventName2, OnCustomEvent);
                isSubscribed = true;
            }
        }
        /// <summary>
        /// Rebuilds the names from the current InstID and ViewID. Those values must not change
        /// after SubscribeEvent, or the removal targets different names.
        /// </summary>
        private void UnsubscribeEvent()
        {
            if (isSubscribed == true)
            {
                string str = "MethodEditorManager:UnsubscribeEvent - InstID:" + this.AppEnvironment.InstID + " ViewID:" + this.AppEnvironment.ViewID;
                LogUtility.LogMessage(str);


                string eventName1 = "EVENT_METHOD_EDITOR_ReadMethodScripRequested" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString();
                EventUtility.UnsubscribeEvent(eEventType.Custom, eventName1, OnCustomEvent);
                string eventName2 = "EVENT_METHOD_EDITOR_GetMethodParametersFromInstrumentRequested" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString();
                EventUtility.UnsubscribeEvent(eEventType.Custom, eventName2, OnCustomEvent);

                isSubscribed = false;
            }
        }
        /// <summary>
        /// Handles both events. args.Data must be a DataEventArgs whose Data is a string, and the
        /// result of ReadMethodScript is handed back through its OutData. Nothing runs when the
        /// server is not alive, and errors are only logged. After either read, the description
        /// returned by the service replaces m_method's description, and the view is updated with
        /// the method.
        /// </summary>
        private void OnCustomEvent(object sender, DataEventArgs args)
        {
            if ((args != null) && (args.Name != null) && (args.Data != null))
            {
                //EVENT_METHOD_EDITOR_ReadMethodScripRequested
                if ((args.Name == "EVENT_METHOD_EDITOR_ReadMethodScripRequested" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString())
                     && (VirtualInstrumentManager.IsServerAlive() == true))
                {
                    UIUtility.ShowProgressUI();
                    Cursor oldCursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    try
                    {
                        // Refreshes instrument data before the read. The request string goes in as
                        // the second argument, after the fixed "Custom".
                        VirtualInstrumentManager.GetInstrumentData(ref m_method);
                        string methodDescription = "";
                        string scriptName = "";
                        ((DataEventArgs)args.Data).OutData = VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.ReadMethodScript("Custom", (string)((DataEventArgs)args.Data).Data, ref scriptName, ref methodDescription);
                        m_method.MethodDescription = methodDescription;
                        m_MethodEditorView.UpdateMethodData(m_method);

                    }
                    catch (Exception ex)
                    {
                        LogUtility.LogError(ex);
                    }
                    finally
                    {
                        Cursor.Current = oldCursor;
                        UIUtility.HideProgressUI();
                         
                    }
                }

                // This is checked separately rather than as an else branch. Because the two names
                // differ, one event runs at most one branch.
                if ((args.Name == "EVENT_METHOD_EDITOR_GetMethodParametersFromInstrumentRequested" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString())
                     && (VirtualInstrumentManager.IsServerAlive() == true))
                {
                    UIUtility.ShowProgressUI();
                    Cursor oldCursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    try
                    {
                        // Here the request string is the first argument and the second is empty,
                        // the reverse of the script-read request above.
                        VirtualInstrumentManager.GetInstrumentData(ref m_method);
                        string methodDescription = "";
                        string scriptName = "";
                        ((DataEventArgs)args.Data).OutData = VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.ReadMethodScript((string)((DataEventArgs)args.Data).Data, "", ref scriptName, ref methodDescription);
                        m_method.MethodDescription = methodDescription;
                        m_MethodEditorView.UpdateMethodData(m_method);

                    }
                    catch (Exception ex)
                    {
                        LogUtility.LogError(ex);
                    }
                    finally
                    {
                        Cursor.Current = oldCursor;
                        UIUtility.HideProgressUI();
                    }
                }
            }
        }
        #endregion
    }
}
