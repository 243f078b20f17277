/*
 * Edits one TriPlusII method in a tabbed control, keeping a saved baseline and a working clone of
 * the method data. The parameterless Initialize must run first: it deserializes the embedded UI
 * definition, subscribes to per-view events and starts the status timer. Initialize with method
 * data then builds or reuses the tab pages for the method's working mode. Each page hosts a
 * MethodBaseCtrl created by reflection, and data moves between those controls and the working copy
 * through GetData and SetData. Named events refresh single pages, and the timer polls the
 * instrument manager for the status strip and instrument data.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.IO;
using Brimerel.TriPlusII.Controls;
using Brimerel.TriPlusII.Utilities;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Services;
using Brimerel.TriPlusII.Managers;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Interfaces;
using System.Collections.Generic;
using Brimerel.GCMS.Xcalibur;

namespace Brimerel.TriPlusII.Views
{
    /// <summary>
    /// Holds the method editor's tab control, the injection-mode picture on its right and a status
    /// strip below, and caches one set of page controls per working mode.
    /// </summary>
    public class MethodEditorView : System.Windows.Forms.UserControl
    {
        #region Control ID

        /// <summary>
        /// Key under which ShowHelp looks up the fallback help topic when the selected page has no
        /// topic of its own.
        /// </summary>
        public const string ControlID_InstrumentMethodSetup = "InstrumentMethodSetup";
        /// <summary>
        /// The IDs below are used as keys into m_Controls by SetData(string), so each must equal
        /// the ID of the matching item in the UI definition; an ID with no control is skipped.
        /// </summary>
        public const string ControlID_SelectModules = "SelectModules";
        public const string ControlID_General = "General";
        public const string ControlID_Washes = "Washes";
        public const string ControlID_Sync = "Sync";
        public const string ControlID_SecondInjectorPort = "SecondInjectorPort";
        public const string ControlID_Enrichment = "Enrichment";
        public const string ControlID_Advanced = "Advanced";
        public const string ControlID_CoolTray = "CoolTray";
        public const string ControlID_HSMethodGeneral = "HSMethodGeneral";
        public const string ControlID_HSSyringe = "HSSyringe";
        public const string ControlID_HSWashes = "HSWashes";
        public const string ControlID_HSSync = "HSSync";
        public const string ControlID_HSAdvanced = "HSAdvanced";
        public const string ControlID_SPMEMethodGeneral = "SPMEMethodGeneral";
        public const string ControlID_SPMEFiberConditioning = "SPMEFiberConditioning";
        public const string ControlID_SPMEWashes = "SPMEWashes";
        public const string ControlID_SPMEArrowMethodGeneral = "SPMEArrowMethodGeneral";
        public const string ControlID_SPMEArrowFiberConditioning = "SPMEArrowFiberConditioning";
        public const string ControlID_SPMEArrowWashes = "SPMEArrowWashes";
        public const string ControlID_ITEXMethodGeneral = "ITEXMethodGeneral";
        public const string ControlID_ITEXSyringe = "ITEXSyringe";
        public const string ControlID_ITEXSync = "ITEXSync";
        public const string ControlID_CustomMethod = "CustomMethod";

        /// <summary>
        /// Prefix of every generated tab page name, so the page for item ID CoolTray is named
        /// "tabPageCoolTray", the key that SetupUIOnInstrumentObjects looks up.
        /// </summary>
        public const string ControlID_TabPage = "tabPage";
        #endregion

        #region Class UISetupInfo
        /// <summary>
        /// Everything built for one working mode, stored in UISetupMap so that returning to a mode
        /// re-adds the same pages and controls instead of loading them again.
        /// </summary>
        class UISetupInfo
        {
            /// <summary>
            /// Item ID to MethodBaseCtrl, plus the dialog controls that InitDialogs registers under
            /// fixed keys.
            /// </summary>
            public Hashtable Controls = new Hashtable();
            /// <summary>
            /// Tab page name, such as "tabPageSync", to TabPage, including pages currently removed
            /// from the tab control.
            /// </summary>
            public Hashtable TabPageControls = new Hashtable();
            /// <summary>
            /// Pages in definition order; InitControls re-adds them in this order and selects the
            /// first.
            /// </summary>
            public List<TabPage> TabPageControlList = new List<TabPage>();
        }
        #endregion

        #region Variables
        /// <summary>
        /// Baseline that IsModified and GetAuditTotLines compare against and that DataInfo returns.
        /// </summary>
        private TriPlusIIMethodData m_savedDataInfo = new TriPlusIIMethodData();
        /// <summary>
        /// Working copy; GetData fills it from the controls and SetData pushes it back to them.
        /// </summary>
        private TriPlusIIMethodData m_dataInfo = new TriPlusIIMethodData();
        /// <summary>
        /// Stays null when the embedded definition is not found, and InitControls then builds
        /// nothing.
        /// </summary>
        private ItemsValue m_MethodUIdef;
        /// <summary>
        /// These three point at the tables of the current mode's UISetupInfo, so adding an entry
        /// here also changes the cached entry.
        /// </summary>
        Hashtable m_Controls;
        Hashtable m_TabPageControls;
        List<TabPage> m_TabPageControlList;
        /// <summary>
        /// Designer width captured in the constructor; SetupUI restores it in Syringe mode, where
        /// the injection-mode group box is shown.
        /// </summary>
        int tableLayoutPanelWidth = 0;
        /// <summary>
        /// True only while Initialize(dataInfo, isInitUI) runs, so OnDataChanged and timer_Tick
        /// ignore calls made while the controls are being reset.
        /// </summary>
        bool m_Init = false;
        /// <summary>
        /// Size of the designer's first tab page, used to size every page AddTabPage creates.
        /// </summary>
        Size tabPageSize;
        /// <summary>
        /// Caption of the message box opened by double-clicking the status strip; SetupUI replaces
        /// the default.
        /// </summary>
        string DeviceName = "Autosampler";
        public AppEnvironment AppEnvironment = new AppEnvironment();
        /// <summary>
        /// Makes SubscribeEvent and UnsubscribeEvent do nothing on a second call in a row.
        /// </summary>
        private bool isSubscribed = false;
        /// <summary>
        /// Source of status and instrument data; UpdateStatus returns early while it is null.
        /// </summary>
        public VirtualInstrumentManager VirtualInstrumentManager;
        private bool m_IsAutoUpdate = true;
        /// <summary>
        /// Instrument alive state seen at the last instrument-data refresh; a change triggers
        /// another refresh.
        /// </summary>
        private bool m_IsAlive = false;
        /// <summary>
        /// False until the first instrument-data refresh after the UI is built; ResetUI clears it
        /// when it rebuilds the controls.
        /// </summary>
        private bool m_InitRefresh = false;
        /// <summary>
        /// Keyed by the working mode's enum name, such as "Syringe".
        /// </summary>
        private Dictionary<string, UISetupInfo> UISetupMap = new Dictionary<string, UISetupInfo>();

        /// <summary>
        /// Created once by InitDialogs and then reused; its MainControl is registered in
        /// m_Controls, so it takes part in GetData, SetData, IsModified and validation.
        /// </summary>
        private EditSamplerModuleDialog m_EditSamplerModuleDialog;
        private LVInjectionSpeedDialog m_LVInjectionSpeedDialog;
        #endregion

        #region Designer variables
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Label labelTop;
        private System.Windows.Forms.Panel panelBottom;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.GroupBox groupBoxInjectionMode;
        private System.Windows.Forms.PictureBox pictureBoxInjectionMode;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.Timer timer;
        #endregion

        #region constructor/destructor
        /// <summary>
        /// InitializeComponent must come first, because the following lines read the designer's
        /// panel width and first tab page size. The timer stays off until Initialize() sets its
        /// interval.
        /// </summary>
        public MethodEditorView()
        {
            try
            {
                // This call is required by the Windows.Forms Designer.
                InitializeComponent();

                // Set default
                this.ResizeRedraw = true;
                this.Resize += new EventHandler(this.MethodEditorView_Resize);

                // Read before SetupUI can narrow the panel, so Syringe mode can go back to the
                // designer width.
                tableLayoutPanelWidth = tableLayoutPanel.Width;

                // Tab page size
                tabPageSize = tabControl.TabPages[0].Size;

                // Ticks are handled by timer_Tick, which runs UpdateStatus.
                timer.Tick += new EventHandler(timer_Tick);
                timer.Enabled = false;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Repaints the whole control on every resize, together with ResizeRedraw.
        /// </summary>
        void MethodEditorView_Resize(object sender, EventArgs e)
        {
            ( (Control)sender ).Refresh();
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the view; Shutdown stops the timer and, if
        /// still subscribed, drops the event subscriptions.
        /// </summary>
        ~MethodEditorView()
        {
            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " - ~MethodEditorView()");
            Shutdown();
        }

        #endregion
      
        #region Properties & Variables
        /// <summary>
        /// Setting the value turns the timer on or off at once; timer_Tick also re-enables the
        /// timer only while this is true.
        /// </summary>
        public bool IsAutoUpdate
        {
            set
            {
                m_IsAutoUpdate = value;
                timer.Enabled = m_IsAutoUpdate;
            }
            get
            {
                return m_IsAutoUpdate;
            }
        }
        /// <summary>
        /// Raised with the Name of the first control on the selected page, which AddTabPage sets to
        /// the definition item's ID.
        /// </summary>
        public event DataEventHandler TabControlChanged;
        public string HelpFileName = "";
        /// <summary>
        /// Maps a page control's name, that is an item ID, to a help topic ID; the
        /// InstrumentMethodSetup key serves as the fallback topic.
        /// </summary>
        public IDictionary<string, string> HelpTopicIDDic = new Dictionary<string, string>();
        #endregion

        #region Methods
        /// <summary>
        /// Must run before Initialize(dataInfo, true); without a loaded definition InitControls
        /// returns without building any page.
        /// </summary>
        public void Initialize()
        {
            try
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " - MethodEditorView::Initialize()");
                string filename = "Brimerel.TriPlusII.MethodUIDef.xml";
                // GetManifestResourceStream returns null when no resource has this name; the view
                // then only logs it and m_MethodUIdef keeps its value.
                System.IO.Stream reader = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(filename);
                if (reader == null)
                {
                    LogUtility.LogMessage("Wrong path: " + filename);
                }
                else
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(reader))
                    {
                        string content = streamReader.ReadToEnd();
                        m_MethodUIdef = (ItemsValue)ValueObjectBase.Deserialize(typeof(ItemsValue), content);
                    }
                }

                this.SubscribeEvent();

                // The first tick comes after 100 ms; timer_Tick then sets 2000 ms, and
                // UpdateStatus switches between 2000 and 10000 ms.
                timer.Interval = 100;
                timer.Enabled = m_IsAutoUpdate;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Stops polling and drops the event subscriptions; the controls and cached pages are left
        /// in place.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " - MethodEditorView::Shutdown()");
                timer.Enabled = false;
                UnsubscribeEvent();
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// The given object becomes the baseline and a Clone of it becomes the working copy, so UI
        /// edits reach the baseline only through SaveData or SaveOriginalMethod. With isInitUI true
        /// the pages for the working mode are built or taken from the cache; with false only their
        /// contents and visibility are refreshed. A null argument changes nothing.
        /// </summary>
        public void Initialize(TriPlusIIMethodData dataInfo, bool isInitUI)
        {
            try
            {
                if (dataInfo == null)
                {
                    return;
                }


                m_Init = true;
                m_savedDataInfo = dataInfo;
                m_dataInfo = (TriPlusIIMethodData)m_savedDataInfo.Clone();
                ResetUI(m_dataInfo, isInitUI);
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            finally
            {
                // Cleared in finally so an exception during the reset cannot leave events and
                // timer ticks blocked.
                m_Init = false;
            }

        }

        /// <summary>
        /// Copies the connection flag, instrument objects and description into the baseline and the
        /// working copy alike; the controls are not refreshed here.
        /// </summary>
        public void UpdateMethodData(TriPlusIIMethodData dataInfo)
        {
            // Both copies receive the same values, so these fields do not differ between baseline
            // and working copy.
            m_savedDataInfo.IsConnected = dataInfo.IsConnected;
            m_savedDataInfo.InstrumentObjects = dataInfo.InstrumentObjects;
            m_savedDataInfo.MethodDescription = dataInfo.MethodDescription;

            m_dataInfo.IsConnected = dataInfo.IsConnected;
            m_dataInfo.InstrumentObjects = dataInfo.InstrumentObjects;
            m_dataInfo.MethodDescription = dataInfo.MethodDescription;
        }

        /// <summary>
        /// Each event name is a fixed prefix followed by InstID and ViewID, so every view instance
        /// listens only to its own events; for InstID 1 and ViewID 2 the syringe event is
        /// "EVENT_METHOD_EDITOR_Syringe12". Seven names go to OnDataChanged and one dialog request
        /// goes to OnShowLVInjectionSpeedDialog.
        /// </summary>
        public void SubscribeEvent()
        {
            if (!isSubscribed)
            {
                LogUtility.LogMessage("MethodEditorView::SubscribeEvent - InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString());
                EventUtility.SubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_NewMethod" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.SubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_InjectionMode" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.SubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_InjectionType" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.SubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_Syringe" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));
                EventUtility.SubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_InjectionSpeed" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));
                EventUtility.SubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_PreWashStation" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));
                EventUtility.SubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_HSSyringeVolume" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.SubscribeEvent(eEventType.SHOW_DIALOG,
                    "EVENT_METHOD_EDITOR_ShowDialog_LVInjectionSpeed" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnShowLVInjectionSpeedDialog));

                isSubscribed = true;
            }
        }

        /// <summary>
        /// Mirrors SubscribeEvent name by name, with the same prefixes, IDs and handlers.
        /// </summary>
        public void UnsubscribeEvent()
        {
            if (isSubscribed)
            {
                LogUtility.LogMessage("MethodEditorView::UnsubscribeEvent - InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString());
                EventUtility.UnsubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_NewMethod" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.UnsubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_InjectionMode" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.UnsubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_InjectionType" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.UnsubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_Syringe" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));
                EventUtility.UnsubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_InjectionSpeed" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));
                EventUtility.UnsubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_PreWashStation" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));
                EventUtility.UnsubscribeEvent(eEventType.SENT_TO_VIEW,
                    "EVENT_METHOD_EDITOR_HSSyringeVolume" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnDataChanged));

                EventUtility.UnsubscribeEvent(eEventType.SHOW_DIALOG,
                    "EVENT_METHOD_EDITOR_ShowDialog_LVInjectionSpeed" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString(),
                    new DataEventHandler(this.OnShowLVInjectionSpeedDialog));
                isSubscribed = false;

            }
        }

        /// <summary>
        /// Returns the baseline without reading the controls.
        /// </summary>
        public TriPlusIIMethodData DataInfo
        {
            get
            {
                return m_savedDataInfo;
            }
        }

        /// <summary>
        /// Each read fills the working copy from every control and then applies SetDefaultValue; a
        /// failure is logged and the copy is returned as far as it was filled.
        /// </summary>
        public TriPlusIIMethodData UIDataInfo
        {
            get
            {
                try
                {
                    GetData(ref m_dataInfo);
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                return m_dataInfo;
            }
        }
        /// <summary>
        /// Each control compares its own values with the baseline. Returns false when no pages are
        /// built, when the baseline is null or when a control throws.
        /// </summary>
        public bool IsModified()
        {
            try
            {
                if (m_savedDataInfo == null)
                {
                    return false;
                }

                if (m_Controls != null)
                {
                    // 一個control有modified, 就可以return了，不必再check了，省時間
                    foreach (Object obj in m_Controls.Values)
                    {
                        if (((MethodBaseCtrl)obj).IsModified(m_savedDataInfo))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Saving uses the UI checks and then the data checks without the override flag.
        /// </summary>
        public bool CanBeSaved(ref string errMsg)
        {
            return ValidateData(false, ref errMsg);
        }

        /// <summary>
        /// Runs two passes over every control: UI checks first, then the working copy is read from
        /// the controls and the data checks run with isOverride. The first failing control stops
        /// the pass, and errMsg holds what that control wrote. With no pages built the result is
        /// true.
        /// </summary>
        public bool ValidateData(bool isOverride, ref string errMsg)
        {
            if (m_Controls != null)
            {
                // Check first
                foreach (Object obj in m_Controls.Values)
                {
                    if (!((MethodBaseCtrl)obj).ValidateUI(false, ref errMsg))
                    {
                        return false;
                    }
                }

                // The data checks need a current working copy; the getter fills m_dataInfo in
                // place.
                m_dataInfo = this.UIDataInfo;

                foreach (Object obj in m_Controls.Values)
                {
                    if (!((MethodBaseCtrl)obj).ValidateData(isOverride, ref errMsg))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the controls into the baseline object and then re-initializes from it without
        /// rebuilding pages, so the working copy becomes a fresh clone of what was saved.
        /// </summary>
        public void SaveData()
        {
            try
            {
                this.GetData(ref m_savedDataInfo);

                Initialize(m_savedDataInfo, false);
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the working copy without reading the controls first.
        /// </summary>
        public eWorkingMode GetCurrentWorkingMode()
        {
            return m_dataInfo.WorkingMode;
        }

        /// <summary>
        /// Reads the controls first, because SetData then pushes the whole working copy to every
        /// control and would otherwise overwrite unsaved edits. The first injector gets the given
        /// volume and speed, and its depth mode becomes Others.
        /// </summary>
        public void SetLVIDataInfo(int volume, int speed)
        {
            GetData(ref m_dataInfo);
            m_dataInfo.FirstInjectorData.SampleVolume = volume;
            m_dataInfo.FirstInjectorData.InjectionSpeed = speed;
            m_dataInfo.FirstInjectorData.InjectionDepthMode = eInjectionDepthMode.Others;

            SetData(m_dataInfo);
        }

        /// <summary>
        /// Reads the controls first, so the value reflects what is on screen.
        /// </summary>
        public double GetSampleVolume()
        {
            GetData(ref m_dataInfo);
            return m_dataInfo.FirstInjectorData.SampleVolume;
        }

        /// <summary>
        /// Does nothing in modes where InitDialogs created no dialog, that is outside Syringe,
        /// IT_EX, Headspace, Fiber and SPMEarrow. On OK the dialog's values go into the working
        /// copy, the cool tray page is shown or hidden for the new modules and every control is
        /// refreshed. Otherwise the dialog control is reset from the working copy, dropping its
        /// changes.
        /// </summary>
        public void EditSamplerModule()
        {
            LogUtility.LogMessage("MethodEditorComponent - InstID = " + AppEnvironment.InstID.ToString() + " MethodEditorView.EditSamplerModuleDialog");

            if (m_EditSamplerModuleDialog == null)
            {
                return;
            }

            GetData(ref m_dataInfo);
            m_EditSamplerModuleDialog.MainControl.SetData2(m_dataInfo);
            m_EditSamplerModuleDialog.ShowDialog();

            if (m_EditSamplerModuleDialog.DialogResult == DialogResult.OK)
            {
                m_EditSamplerModuleDialog.MainControl.GetData(ref m_dataInfo);

                SetupUIOnInstrumentObjects(m_dataInfo);
                SetData(m_dataInfo);
            }
            else
            {
                m_EditSamplerModuleDialog.MainControl.SetData(m_dataInfo);
            }
        }

        /// <summary>
        /// Row 0 holds panelTop in the designer layout; height 0 hides it and 31 shows it.
        /// </summary>
        public void SetLabelTopvisible(bool visible)
        {
            if (!visible)
            {
                this.tableLayoutPanel.RowStyles[0].Height = 0;
            }
            else
            {
                this.tableLayoutPanel.RowStyles[0].Height = 31;
            }
        }

        /// <summary>
        /// Copies the working copy as it stands, without reading the controls, into a new baseline.
        /// </summary>
        public void SaveOriginalMethod()
        {
            try
            {
                if (m_dataInfo == null)
                {
                    return;
                }

                m_savedDataInfo = (TriPlusIIMethodData)m_dataInfo.Clone();
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the controls, looks up the parameter definitions for the method's script and lets
        /// the working copy compare itself with the baseline, filling the audit list. Returns 0
        /// when anything throws.
        /// </summary>
        public int GetAuditTotLines(ref List<AuditDataInfo> AuditDataInfoList)
        {
            try
            {
                GetData(ref m_dataInfo);
                IDictionary<string, TriPlusIIParameterDefinition> parameterDefinitionMap = VirtualInstrumentManager.GetParameterDefinitions(m_dataInfo.GetScripName(), m_dataInfo.MethodScript);

                return m_dataInfo.GetAuditTotLines(m_savedDataInfo, parameterDefinitionMap, ref AuditDataInfoList);
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            return 0;
        }

        /// <summary>
        /// Row 2 holds panelBottom with the status strip; height 33 shows it and 0 hides it.
        /// </summary>
        public void ShowBottomPanel(bool value)
        {
            if (value)
            {
                this.tableLayoutPanel.RowStyles[2].Height = 33;
            }
            else
            {
                this.tableLayoutPanel.RowStyles[2].Height = 0;
            }
        }

        /// <summary>
        /// Returns the item ID of the selected page's control, or an empty string when no page or
        /// control is selected.
        /// </summary>
        public string GetCurrentTabControlID()
        {
            if (tabControl.SelectedTab != null && tabControl.SelectedTab.Controls != null && tabControl.SelectedTab.Controls.Count > 0)
            {
                return tabControl.SelectedTab.Controls[0].Name;
            }
            return "";
        }
        #endregion
      
        #region Private methods
        #region SetupUI
        /// <summary>
        /// For instance 2 and above the caption gets the number appended, so instance 2 gives the
        /// device name followed by " (2)"; instance 0 or 1 gets the bare name.
        /// </summary>
        private void SetupUI(TriPlusIIMethodData dataInfo)
        {
            if (AppEnvironment.InstanceID >= 2)
            {
                DeviceName = GenericUtilities.GetDeviceName(dataInfo.Configuration.TriPlusType) + " (" + AppEnvironment.InstanceID.ToString() + ")";
            }
            else
            {
                DeviceName = GenericUtilities.GetDeviceName(dataInfo.Configuration.TriPlusType);
            }

            // Set GroupBoxInjectionMode visible for Syringe mode
            if (dataInfo.WorkingMode == eWorkingMode.Syringe)
            {
                // Syringe shows the injection-mode group box, so it keeps the designer width. Other
                // modes shrink to the tab control plus 10 px.
                tableLayoutPanel.Width = tableLayoutPanelWidth;
                this.groupBoxInjectionMode.Visible = true;
            }
            else
            {
                // Without the group box the panel shrinks to the tab control width plus 10 px.
                tableLayoutPanel.Width = tabControl.Width + 10;
                this.groupBoxInjectionMode.Visible = false;
            }

            // Set second injector visible or not
            SetupUIOnInjectorType(dataInfo);
            // The three helpers add or remove optional pages; each one acts only if that page
            // exists for the current mode.
            SetupUIOnInjectorMode(dataInfo);
            SetupUIOnInstrumentObjects(dataInfo);
        }

        /// <summary>
        /// The cool tray page is shown when the primary or the secondary cooled tray module ID
        /// differs from the localized "General_None" text, and removed when both equal it. A
        /// re-added page goes to the end of the tab order, since Controls.Add appends.
        /// </summary>
        private void SetupUIOnInstrumentObjects(TriPlusIIMethodData dataInfo)
        {
            TabPage tabPage;

            tabPage = GetMethodTabPageControl("tabPageCoolTray");
            if (tabPage != null)
            {
                if (dataInfo.MethodObjects.PrimaryCooledTray_Module.ID != ResourceUtility.GetString("General_None") ||
                    dataInfo.MethodObjects.SecondaryCooledTray_Module.ID != ResourceUtility.GetString("General_None"))
                {
                    if (!tabControl.Controls.Contains(tabPage))
                    {
                        tabControl.Controls.Add(tabPage);
                    }
                }
                else
                {
                    if (tabControl.Controls.Contains(tabPage))
                    {
                        tabControl.Controls.Remove(tabPage);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no pages are built or the ID has no control; callers skip null.
        /// </summary>
        private MethodBaseCtrl GetMethodControl(string ID)
        {
            MethodBaseCtrl ctrl = null;

            if (m_Controls != null && m_Controls.ContainsKey(ID))
            {
                ctrl = m_Controls[ID] as MethodBaseCtrl;
            }
            return ctrl;
        }

        /// <summary>
        /// Keys are "tabPage" plus the item ID, as built in AddTabPage.
        /// </summary>
        private TabPage GetMethodTabPageControl(string ID)
        {
            TabPage ctrl = null;
            if (m_TabPageControls != null && m_TabPageControls.ContainsKey(ID))
            {
                ctrl = m_TabPageControls[ID] as TabPage;
            }
            return ctrl;
        }

        /// <summary>
        /// The group box title and picture come from the injection mode string; the image resource
        /// name is the mode plus "_Image". The Sync page title depends on the mode, and the
        /// Enrichment page exists only for the two enrichment modes.
        /// </summary>
        private void SetupUIOnInjectorMode(TriPlusIIMethodData dataInfo)
        {
            groupBoxInjectionMode.Text = DataValueMappingUtility.DataToString(dataInfo.InjectionMode);
            pictureBoxInjectionMode.Image = ImageUtility.GetImageFromResource(dataInfo.InjectionMode + "_Image", Color.Olive);

            TabPage tabPage = GetMethodTabPageControl("tabPageSync");
            if (tabPage != null)
            {
                // The default title is set first, so a mode outside both lists restores it after
                // an earlier special title.
                tabPage.Text = ResourceUtility.GetString("PageName_Sync");

                if (dataInfo.InjectionMode == "InjectionMode_Solvent_Flush_Double" ||
                    dataInfo.InjectionMode == "InjectionMode_Solvent_Flush_Post" ||
                    dataInfo.InjectionMode == "InjectionMode_Needle_Solvent_Wash" ||
                    dataInfo.InjectionMode == "InjectionMode_Enrichment_Needle_Solvent_Wash")
                {
                    tabPage.Text = ResourceUtility.GetString("PageName_SyncSolventFlush");
                }
                if (dataInfo.InjectionMode == "InjectionMode_Internal_Standard_Double" ||
                    dataInfo.InjectionMode == "InjectionMode_Internal_Standard_Post")
                {
                    tabPage.Text = ResourceUtility.GetString("PageName_SyncIntStd");
                }
            }

            tabPage = GetMethodTabPageControl("tabPageEnrichment");
            if (tabPage != null)
            {
                if (dataInfo.InjectionMode == "InjectionMode_Enrichment" || dataInfo.InjectionMode == "InjectionMode_Enrichment_Needle_Solvent_Wash")
                {
                    if (!tabControl.Controls.Contains(tabPage))
                    {
                        tabControl.Controls.Add(tabPage);
                    }
                }
                else
                {
                    if (tabControl.Controls.Contains(tabPage))
                    {
                        tabControl.Controls.Remove(tabPage);
                    }
                }
            }
        }

        /// <summary>
        /// The second injector port page is shown only for the DualLiquid_Xcalibur injector type.
        /// </summary>
        private void SetupUIOnInjectorType(TriPlusIIMethodData dataInfo)
        {
            TabPage tabPage = GetMethodTabPageControl("tabPageSecondInjectorPort");
            if (tabPage != null)
            {
                if (dataInfo.InjectorType == eInjectionType.DualLiquid_Xcalibur)
                {
                    if (!tabControl.Controls.Contains(tabPage))
                    {
                        tabControl.Controls.Add(tabPage);
                    }
                }
                else
                {
                    if (tabControl.Controls.Contains(tabPage))
                    {
                        tabControl.Controls.Remove(tabPage);
                    }
                }
            }
        }

        /// <summary>
        /// Every control writes its part into the same object, in the Hashtable's enumeration
        /// order, which is unspecified. With no pages built the object is left unchanged.
        /// </summary>
        private void GetData(ref TriPlusIIMethodData dataInfo)
        {
            if (m_Controls != null)
            {
                foreach (Object obj in m_Controls.Values)
                {
                    ((MethodBaseCtrl)obj).GetData(ref dataInfo);
                }
                // Defaults are applied after all controls have written, so they see the complete
                // method.
                TriPlusIIMethodData.SetDefaultValue(dataInfo);
            }
        }

        /// <summary>
        /// Pushes the whole object to every control, including registered dialog controls; the
        /// controls' own unsaved edits are overwritten.
        /// </summary>
        private void SetData(TriPlusIIMethodData dataInfo)
        {
            if (m_Controls != null)
            {
                foreach (Object obj in m_Controls.Values)
                {
                    ((MethodBaseCtrl)obj).SetData(dataInfo);
                }
            }
        }

        /// <summary>
        /// Returns without change when the data, its configuration or the UI definition is null. A
        /// cached mode re-adds its stored pages in their first order; otherwise the definition item
        /// named after the working mode supplies one page per child, and the result is cached. Then
        /// the dialogs are registered, the first page is selected and TabControlChanged is raised.
        /// </summary>
        private void InitControls(TriPlusIIMethodData dataInfo)
        {
            if (dataInfo == null || dataInfo.Configuration == null || m_MethodUIdef == null)
            {
                return;
            }

            UISetupInfo uiSetupInfo = null;
            if ( UISetupMap.ContainsKey( dataInfo.WorkingMode.ToString()) )
            {
                uiSetupInfo = UISetupMap[dataInfo.WorkingMode.ToString()];
            }

            if (uiSetupInfo != null)
            {
                m_Controls = uiSetupInfo.Controls;
                m_TabPageControls = uiSetupInfo.TabPageControls;
                m_TabPageControlList = uiSetupInfo.TabPageControlList;

                // Clear only takes the pages out of the tab control; the cache still holds them
                // for later re-adding.
                this.tabControl.Controls.Clear();
                foreach (TabPage page in m_TabPageControlList)
                {
                    this.tabControl.Controls.Add(page);
                }
            }
            else
            {
                m_Controls = new Hashtable();
                m_TabPageControls = new Hashtable();
                m_TabPageControlList = new List<TabPage>();

                this.tabControl.Controls.Clear();
                // For working mode Syringe this looks up the item with ID "Syringe"; no such item
                // leaves the mode with no pages but still caches the empty result.
                ItemValue injectionModeElems = DataDefinitionUtility.GetItem(m_MethodUIdef, dataInfo.WorkingMode.ToString());
                if ((injectionModeElems != null) && (injectionModeElems.Children != null))
                {
                    MethodBaseCtrl ctrl = null;
                    foreach (ItemValue item in injectionModeElems.Children.Items)
                    {
                        ctrl = AddTabPage(item);
                        if (ctrl != null)
                        {
                            // Hashtable.Add throws on a repeated item ID; the exception leaves
                            // InitControls and is logged by Initialize.
                            this.m_Controls.Add(item.ID, ctrl);
                        }
                    }
                }

                uiSetupInfo = new UISetupInfo();
                uiSetupInfo.Controls = m_Controls;
                uiSetupInfo.TabPageControls = m_TabPageControls;
                uiSetupInfo.TabPageControlList = m_TabPageControlList;

                UISetupMap.Add(dataInfo.WorkingMode.ToString(), uiSetupInfo);
            }
            // Runs on a cache hit as well; the ContainsKey checks keep a dialog control from being
            // added twice.
            this.InitDialogs(dataInfo);
            if (m_TabPageControlList.Count > 0)
            {
                tabControl.SelectedTab = m_TabPageControlList[0];
            }

            // Raised even when the selection did not change, so listeners learn the page of the
            // newly built mode.
            this.RaisedTabControlChanged();

        }
        /// <summary>
        /// The two dialogs are created on first need and shared by every mode's control table; each
        /// table gets the dialog's MainControl under a fixed key the first time that mode is set
        /// up.
        /// </summary>
        private void InitDialogs(TriPlusIIMethodData dataInfo)
        {
            // EditSamplerModule Dialog 只有第一次打開才能準確的Build Hashtable
            // 所以就讓m_EditSamplerModuleDialog都保持第一次開始時，而Dialog Hashtable的Contril內容也是最新的，以前的功能是一直new出來的表格資料都來自前一次

            // ToolBar Button : Module Configuration
            if (dataInfo.WorkingMode == eWorkingMode.Syringe ||
                dataInfo.WorkingMode == eWorkingMode.IT_EX ||
                dataInfo.WorkingMode == eWorkingMode.Headspace ||
                dataInfo.WorkingMode == eWorkingMode.Fiber ||
                dataInfo.WorkingMode == eWorkingMode.SPMEarrow)
            {
                if (m_EditSamplerModuleDialog == null)
                {
                    m_EditSamplerModuleDialog = new EditSamplerModuleDialog();
                    m_EditSamplerModuleDialog.StartPosition = FormStartPosition.CenterScreen;
                }

                if (m_Controls != null && !m_Controls.ContainsKey("ConfigurationMatch"))
                {
                    m_Controls.Add("ConfigurationMatch", m_EditSamplerModuleDialog.MainControl);
                }
            }

            // ToolBar Button : Injection Speed 
            if (dataInfo.WorkingMode == eWorkingMode.Syringe)
            {
                if (m_LVInjectionSpeedDialog == null)
                {
                    m_LVInjectionSpeedDialog = new LVInjectionSpeedDialog();
                    m_LVInjectionSpeedDialog.StartPosition = FormStartPosition.CenterScreen;
                }

                if (m_Controls != null && !m_Controls.ContainsKey("LVInjectionSpeed"))
                {
                    m_Controls.Add("LVInjectionSpeed", m_LVInjectionSpeedDialog.MainControl);
                }
            }
        }
        /// <summary>
        /// Refreshes one page from the working copy as it stands, without reading the controls; an
        /// unknown ID does nothing.
        /// </summary>
        private void SetData(string ID)
        {
            MethodBaseCtrl control = this.GetMethodControl(ID);
            if (control != null)
            {
                control.SetData(m_dataInfo);
            }
        }

        /// <summary>
        /// The definition item names an assembly file, looked up in this assembly's folder, and a
        /// full type name. A failed load or any exception is logged and yields null; a missing type
        /// is logged and yields null. On success the control is placed on a new page that is
        /// appended to the tab control and both page tables.
        /// </summary>
        private MethodBaseCtrl AddTabPage(ItemValue item)
        {
            MethodBaseCtrl ctrl = null;
            try
            {
                string assemblyPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), item.AssemblyName);

                // Create Assembly
                Assembly assembly = null;
                try
                {
                    assembly = Assembly.LoadFrom(assemblyPath);
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);

                    return ctrl;
                }

                //  Get Object Type From Assembly
                Type ObjType = assembly.GetType(item.Type);

                // A null type means the assembly holds no type with that name.
                if (ObjType != null)
                {
                    // Create Object Instance
                    ctrl = Activator.CreateInstance(ObjType) as MethodBaseCtrl;
                    // The control fills its page; the fixed location and size only apply until
                    // docking lays it out.
                    ctrl.BackColor = SystemColors.Control;
                    ctrl.Dock = DockStyle.Fill;
                    ctrl.Location = new Point(3, 3);
                    ctrl.Name = item.ID;
                    // The page size minus 3 px padding on each side, so a 400 by 300 page gives a
                    // 394 by 294 control.
                    ctrl.Size = tabPageSize - new System.Drawing.Size(6, 6);

                    TabPage tabPage = new TabPage();
                    tabPage.BackColor = SystemColors.Control;
                    tabPage.Controls.Add(ctrl);
                    tabPage.Location = new Point(4, 22);
                    // This name is the key for GetMethodTabPageControl, for example
                    // "tabPageEnrichment".
                    tabPage.Name = ControlID_TabPage + item.ID;
                    tabPage.Padding = new Padding(3);
                    tabPage.Size = tabPageSize;
                    tabPage.TabIndex = 0;
                    // The item's Name is a resource key for the localized tab title.
                    tabPage.Text = ResourceUtility.GetString(item.Name);
                    tabPage.UseVisualStyleBackColor = true;

                    tabControl.Controls.Add(tabPage);

                    m_TabPageControls.Add(tabPage.Name, tabPage);
                    m_TabPageControlList.Add(tabPage);
                }
                else
                {
                    LogUtility.LogMessage("MethodEditorView::AddTabPage - InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " - Invalid Type = " + ObjType);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }

            return ctrl;
        }
        #endregion

        #region Event handles
        /// <summary>
        /// Ignored while Initialize(dataInfo, isInitUI) runs. The event name picks the work: a new
        /// method rebuilds the pages, and the other events adjust page visibility or refresh
        /// dependent pages from the working copy.
        /// </summary>
        void OnDataChanged(object sender, DataEventArgs args)
        {
            if (m_Init)
            {
                return;
            }

            if (args != null && args.Name != null)
            {
                if (args.Name == ("EVENT_METHOD_EDITOR_NewMethod" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString()))
                {
                    LogUtility.LogMessage("OnDataChanged - InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString());
                    // The edits on screen are read into the baseline before the mode changes, so
                    // values shared between modes carry over into the new layout.
                    GetData(ref m_savedDataInfo);
                    // The event data must be an eWorkingMode name; Enum.Parse throws for any other
                    // text, and this handler does not catch it.
                    m_savedDataInfo.WorkingMode = (eWorkingMode)Enum.Parse(typeof(eWorkingMode), args.Data.ToString());
                   
                    LogUtility.LogMessage("OnDataChanged - InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " NewMethod - WorkingMode:" + m_savedDataInfo.WorkingMode.ToString());
                    Initialize(m_savedDataInfo, true);
                }
                else if (args.Name == ("EVENT_METHOD_EDITOR_InjectionMode" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString()))
                {
                    // Uses the working copy as it stands, without reading the controls first, to
                    // retitle and show or hide pages and then refresh the pages that depend on the
                    // mode.
                    SetupUIOnInjectorMode(m_dataInfo);
                    SetupUIOnInjectorType(m_dataInfo);
                    SetData(ControlID_Sync);
                    SetData(ControlID_Washes);
                    SetData(ControlID_SecondInjectorPort);
                }
                else if (args.Name == ("EVENT_METHOD_EDITOR_InjectionType" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString()))
                {
                    // Only the second injector port page depends on the injector type.
                    SetupUIOnInjectorType(m_dataInfo);
                }
                else if (args.Name == ("EVENT_METHOD_EDITOR_Syringe" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString()))
                {
                    // A syringe change refreshes every page that depends on the syringe.
                    SetData(ControlID_Washes);
                    SetData(ControlID_Sync);
                    SetData(ControlID_SecondInjectorPort);
                    SetData(ControlID_Advanced);
                }
                else if (args.Name == ("EVENT_METHOD_EDITOR_HSSyringeVolume" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString()))
                {
                    // The headspace syringe volume affects the syringe and wash pages.
                    SetData(ControlID_HSSyringe);
                    SetData(ControlID_HSWashes);
                }
                else if (args.Name == ("EVENT_METHOD_EDITOR_PreWashStation" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString()))
                {
                    // The pre-wash station setting affects the advanced and sync pages.
                    SetData(ControlID_Advanced);
                    SetData(ControlID_Sync);
                }
                else if (args.Name == ("EVENT_METHOD_EDITOR_InjectionSpeed" + AppEnvironment.InstID.ToString() + AppEnvironment.ViewID.ToString()))
                {
                    // The injection speed affects only the sync page.
                    SetData(ControlID_Sync);
                }
            }
        }

        /// <summary>
        /// Reads the controls, then shows the dialog modally with the current values. OK writes its
        /// values into the working copy; any other result resets the dialog control, so cancelled
        /// changes do not survive to the next GetData.
        /// </summary>
        private void OnShowLVInjectionSpeedDialog(object sender, DataEventArgs args)
        {
            GetData(ref m_dataInfo);
            m_LVInjectionSpeedDialog.MainControl.SetData(m_dataInfo);
            m_LVInjectionSpeedDialog.ShowDialog();
            if (m_LVInjectionSpeedDialog.DialogResult == DialogResult.OK)
            {
                m_LVInjectionSpeedDialog.MainControl.GetData(ref m_dataInfo);
            }
            else
            {
                m_LVInjectionSpeedDialog.MainControl.SetData(m_dataInfo);
            }
        }

        #endregion

        /// <summary>
        /// Rebuilding the controls clears m_InitRefresh, so the next UpdateStatus refreshes
        /// instrument data into the new pages. Visibility, content and status follow in that order,
        /// because SetData fills controls that SetupUI has just shown or hidden.
        /// </summary>
        private void ResetUI(TriPlusIIMethodData dataInfo, bool isInitUI)
        {
            if (isInitUI)
            {
                this.InitControls(dataInfo);

                m_InitRefresh = false;
            }
            SetupUI(dataInfo);
            SetData(dataInfo);
            UpdateStatus();
        }

        /// <summary>
        /// The timer is stopped while the status is read so ticks cannot pile up, and restarted
        /// only while auto update is on. The lock is re-entered by UpdateStatus on the same thread.
        /// A tick during initialization returns with the timer still running.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            lock (this)
            {
                if (m_Init)
                {
                    return;
                }

                timer.Enabled = false;
                // Resets the interval to 2000 ms before UpdateStatus may raise it to 10000 ms.
                timer.Interval = 2000;

                UpdateStatus();

                timer.Enabled = m_IsAutoUpdate;
            }
        }

        /// <summary>
        /// Shows the status message, with the last error appended, in the strip. It then sets the
        /// polling interval from the instrument state and, when needed, refreshes instrument data
        /// into the pages. Any exception is logged.
        /// </summary>
        public void UpdateStatus()
        {
            lock (this)
            {
                try
                {
                    if (VirtualInstrumentManager == null)
                    {
                        return;
                    }

                    TriPlusIIStatusData status = this.GetStatus();
                    string newMessage = status.StatusMessage;
                    if (!string.IsNullOrEmpty(status.LastError))
                    {
                        // For example "Ready" with last error "E1" becomes "Ready - " followed by
                        // the localized "General_LastError" text, ": E1".
                        newMessage = newMessage + " - " + ResourceUtility.GetString("General_LastError") + ": " + status.LastError;
                    }

                    toolStripStatusLabel.ToolTipText = newMessage;
                    // The full text stays in the tooltip and only the label is cut. Syringe keeps the
                    // wider layout and allows 150 characters, other modes 120. For example, a
                    // 200-character message outside Syringe shows its first 120 characters plus "...".
                    if (m_dataInfo.WorkingMode == eWorkingMode.Syringe)
                    {
                        if (newMessage.Length > 150)
                        {
                            newMessage = newMessage.Substring(0, 150) + "...";
                        }
                    }
                    else
                    {
                        if (newMessage.Length > 120)
                        {
                            newMessage = newMessage.Substring(0, 120) + "...";
                        }
                    }
                    toolStripStatusLabel.Text = newMessage;

                    // Adjust Interval
                    if (status.VirInstStatus == VirInstStatus.SCSError || (!status.IsAlive))
                    {
                        // An SCS error or an instrument that is not alive slows polling to 10 s;
                        // otherwise it stays at 2 s.
                        timer.Interval = 10000;
                    }
                    else
                    {
                        timer.Interval = 2000;
                    }

                    // Refresh instrument data
                    if (!m_InitRefresh || m_IsAlive != status.IsAlive)
                    {
                        // Refreshes the first time after the UI is built and whenever the alive
                        // state changes, but only when the baseline's mode is Custom or Liquid. In
                        // other modes m_InitRefresh stays false, so the check repeats each tick
                        // without effect.
                        if ((this.m_savedDataInfo.WorkingMode == eWorkingMode.Custom) || (this.m_savedDataInfo.WorkingMode == eWorkingMode.Liquid))
                        {
                            LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " MethodEditorView::UpdateStatus() - Refresh instrument data - status.IsAlive = " + status.IsAlive.ToString() + " m_savedDataInfo.WorkingMode = " + m_savedDataInfo.WorkingMode.ToString());
                            // Both copies get the same instrument data so that the refresh does
                            // not show up as a user modification. The controls are refreshed from
                            // the working copy with the user's edits, read from them first.
                            this.m_dataInfo = this.UIDataInfo;
                            this.m_dataInfo.IsConnected = status.IsAlive;
                            this.m_dataInfo.InstrumentObjects = VirtualInstrumentManager.TriPlusIIInstrumentData;
                            this.m_savedDataInfo.IsConnected = m_dataInfo.IsConnected;
                            this.m_savedDataInfo.InstrumentObjects = m_dataInfo.InstrumentObjects;
                            this.SetData(m_dataInfo);

                            m_IsAlive = status.IsAlive;
                            m_InitRefresh = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Relies on UpdateStatus having checked that the manager is set.
        /// </summary>
        private TriPlusIIStatusData GetStatus()
        {
            return VirtualInstrumentManager.TriPlusIIStatusData;
        }

        private void MethodEditorView_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The label may be cut, so double-clicking shows the full message from the tooltip, titled
        /// with the device name.
        /// </summary>
        private void statusStrip1_DoubleClick(object sender, System.EventArgs e)
        {
            MessageBox.Show(this, toolStripStatusLabel.ToolTipText, DeviceName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// When false, help requests are left to the base class.
        /// </summary>
        public bool IsProcessOnHelpRequested = false;
        protected override void OnHelpRequested(HelpEventArgs hevent)
        {
            if (IsProcessOnHelpRequested)
            {
                this.ShowHelp();
                hevent.Handled = true;
            }
        }

        /// <summary>
        /// Only acts when the help file exists. The selected page's control name picks the topic;
        /// if it has none, the InstrumentMethodSetup topic is used, and if that is missing too,
        /// nothing is shown.
        /// </summary>
        public void ShowHelp()
        {
            try
            {
                Boolean isHelpShown = false;
                if (System.IO.File.Exists(HelpFileName))
                {
                    // Try selected tab page and find to topic id
                    if (tabControl.SelectedTab != null && tabControl.SelectedTab.Controls != null && tabControl.SelectedTab.Controls.Count > 0)
                    {
                        String tag = tabControl.SelectedTab.Controls[0].Name;
                        if (HelpTopicIDDic.ContainsKey(tag))
                        {
                            Help.ShowHelp(this, HelpFileName, HelpNavigator.TopicId, HelpTopicIDDic[tag]);
                            isHelpShown = true;
                        }
                    }

                    // Failed, use default
                    if (!isHelpShown && HelpTopicIDDic.ContainsKey(ControlID_InstrumentMethodSetup))
                    {
                        Help.ShowHelp(this, HelpFileName, HelpNavigator.TopicId, HelpTopicIDDic[ControlID_InstrumentMethodSetup]);
                        isHelpShown = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        /// <summary>
        /// Forwards every selection change, including those caused by adding or removing pages.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            RaisedTabControlChanged();
        }

        /// <summary>
        /// Raised only when there is a listener and the selected page holds a control; the event
        /// data is that control's name with an empty event name.
        /// </summary>
        private void RaisedTabControlChanged()
        {
            if (this.TabControlChanged != null)
            {
                if (tabControl.SelectedTab != null && tabControl.SelectedTab.Controls != null && tabControl.SelectedTab.Controls.Count > 0)
                {
                    string tag = tabControl.SelectedTab.Controls[0].Name;
                    DataEventArgs args = new DataEventArgs("", tag);
                    this.TabControlChanged.Invoke(this, args);
                }
            }
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Disposing components also disposes the timer, which was created inside that container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The outer panel's row 0 holds panelTop, row 1 the tab control and group box, and row 2
        /// panelBottom; SetLabelTopvisible and ShowBottomPanel rely on these indexes. tabPage1 only
        /// supplies the page size read in the constructor, and InitControls clears it from the tab
        /// control.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MethodEditorView));
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.panelTop = new System.Windows.Forms.Panel();
            this.labelTop = new System.Windows.Forms.Label();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.groupBoxInjectionMode = new System.Windows.Forms.GroupBox();
            this.pictureBoxInjectionMode = new System.Windows.Forms.PictureBox();
            this.panelBottom = new System.Windows.Forms.Panel();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.tableLayoutPanel.SuspendLayout();
            this.panelTop.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.groupBoxInjectionMode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInjectionMode)).BeginInit();
            this.panelBottom.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.BackColor = System.Drawing.SystemColors.Control;
            resources.ApplyResources(this.tableLayoutPanel, "tableLayoutPanel");
            this.tableLayoutPanel.Controls.Add(this.panelTop, 0, 0);
            this.tableLayoutPanel.Controls.Add(this.tableLayoutPanel1, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.panelBottom, 0, 2);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            // 
            // panelTop
            // 
            this.panelTop.BackColor = System.Drawing.Color.LightSteelBlue;
            this.panelTop.Controls.Add(this.labelTop);
            resources.ApplyResources(this.panelTop, "panelTop");
            this.panelTop.Name = "panelTop";
            // 
            // labelTop
            // 
            this.labelTop.BackColor = System.Drawing.SystemColors.Control;
            resources.ApplyResources(this.labelTop, "labelTop");
            this.labelTop.Name = "labelTop";
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.tabControl, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.groupBoxInjectionMode, 1, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPage1);
            resources.ApplyResources(this.tabControl, "tabControl");
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            this.tabPage1.BackColor = System.Drawing.SystemColors.Control;
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            // 
            // groupBoxInjectionMode
            // 
            this.groupBoxInjectionMode.Controls.Add(this.pictureBoxInjectionMode);
            resources.ApplyResources(this.groupBoxInjectionMode, "groupBoxInjectionMode");
            this.groupBoxInjectionMode.Name = "groupBoxInjectionMode";
            this.groupBoxInjectionMode.TabStop = false;
            // 
            // pictureBoxInjectionMode
            // 
            resources.ApplyResources(this.pictureBoxInjectionMode, "pictureBoxInjectionMode");
            this.pictureBoxInjectionMode.Name = "pictureBoxInjectionMode";
            this.pictureBoxInjectionMode.TabStop = false;
            // 
            // panelBottom
            // 
            this.panelBottom.BackColor = System.Drawing.SystemColors.ControlLight;
            this.panelBottom.Controls.Add(this.statusStrip1);
            resources.ApplyResources(this.panelBottom, "panelBottom");
            this.panelBottom.Name = "panelBottom";
            // 
            // statusStrip1
            // 
            this.statusStrip1.BackColor = System.Drawing.Color.LightSteelBlue;
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel});
            this.statusStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.ShowItemToolTips = true;
            this.statusStrip1.DoubleClick += new System.EventHandler(this.statusStrip1_DoubleClick);
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.AutoToolTip = true;
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            resources.ApplyResources(this.toolStripStatusLabel, "toolStripStatusLabel");
            // 
            // MethodEditorView
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.tableLayoutPanel);
            this.Name = "MethodEditorView";
            this.Load += new System.EventHandler(this.MethodEditorView_Load);
            this.tableLayoutPanel.ResumeLayout(false);
            this.panelTop.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tabControl.ResumeLayout(false);
            this.groupBoxInjectionMode.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInjectionMode)).EndInit();
            this.panelBottom.ResumeLayout(false);
            this.panelBottom.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
