/*
 * Static helpers for a Windows Forms front end. They show a spinning progress form, open a status
 * monitor dialog on a dedicated STA thread or on the caller's thread, launch a 3D viewer app and a
 * virtual terminal app through a launcher service built from the instrument service's client
 * configuration, and check whether an instrument at a TCP address can be reached. All state is
 * held in static fields shared by every caller. The *OnNewThread methods copy their arguments into
 * those fields before starting a thread whose parameterless entry method reads them back, so the
 * fields must be set before the thread starts. The thread references also act as "already running"
 * flags and are cleared when that thread's work ends. Before doing anything, each opening or
 * launch path refuses with an error message box when the virtual instrument status is NotConnected
 * or ConfigError.
 */
namespace Brimerel.TriPlusII.Utilities
{
    using System;
    using System.Windows.Forms;
    using Brimerel.TriPlusII.Views;
    using Ctc.Palplus.Integration.Driver;
    using Ctc.Palplus.Integration.Driver.Apps;
    using Ctc.Palplus.Integration.Driver.DataExchange;
using System.Threading;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Managers;
using Ctc.Palplus.Integration.Controls.Base;
using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.Instrument;

    /// <summary>
    /// Has no instance state: every field and method is static, so the progress form, the dialogs,
    /// the thread references and the stored launch arguments are shared process-wide.
    /// </summary>
    public class UIUtility
    {
        /// <summary>
        /// Created lazily by ShowProgressUI and disposed and nulled by HideProgressUI, so each
        /// show/hide pair works on a fresh form.
        /// </summary>
        private static SpinningProgressForm m_ProgressForm = null;
        /// <summary>
        /// Taken by both ShowStatusMonitorThread and ShowStatusMonitor and held while a dialog is
        /// shown modally, so a second caller waits until that dialog closes.
        /// </summary>
        private static object m_Lock = new object();

        #region Status Monitor
        /// <summary>
        /// This field and the others in the region are arguments stored by
        /// ShowStatusMonitorOnNewThread for ShowStatusMonitorThread, which the thread utility
        /// starts with no parameters.
        /// </summary>
        private static IntPtr m_hParent;
        /// <summary>
        /// Also overwritten by ShowTerminalAppOnNewThread, together with m_AppEnvironment and
        /// m_TriPlusType, so the last launcher to run decides what the next thread reads.
        /// </summary>
        private static VirtualInstrumentManager m_VirtualInstrumentManager;
        private static AppEnvironment m_AppEnvironment;
        private static string m_ParentID;
        private static bool m_isModal;
        private static bool m_isSingleton;
        private static string m_RouterAddress;
        /// <summary>
        /// Stays 0 until one of the OnNewThread launchers stores a type.
        /// </summary>
        private static int m_TriPlusType = 0;
        /// <summary>
        /// Non-null from the moment ShowStatusMonitorOnNewThread starts the thread until that
        /// thread clears it; while it is set, further launch requests return at once.
        /// </summary>
        public static Thread m_StatusMonitorThread = null;
        /// <summary>
        /// The dialog owned by the status-monitor thread; it is non-null only while that thread
        /// creates or shows it.
        /// </summary>
        public static StatusMonitorDialog2 m_statusMonitorDialogThread = null;
        #endregion

        #region Status Monitor
        /// <summary>
        /// The non-modal dialog that ShowStatusMonitor keeps between calls; each non-modal call
        /// shuts down and disposes the previous one before creating its replacement.
        /// </summary>
        private static StatusMonitorDialog2 m_StatusMonitorDialog = null;
        #endregion

        #region Palplus App

        /// <summary>
        /// Handle of the running terminal app; it is set by ShowTerminalApp, then closed and nulled
        /// in that method's finally.
        /// </summary>
        private static IPalApp m_palApp = null;

        #endregion

        /// <summary>
        /// Set together with m_isReadOnly by ShowTerminalAppOnNewThread, and passed on by
        /// ShowTerminalAppThread.
        /// </summary>
        private static bool m_isConnected = false;
        private static bool m_isReadOnly = false;

        /// <summary>
        /// Cleared by ShowTerminalApp's outer finally on every exit path, whichever thread runs it.
        /// </summary>
        public static Thread m_ShowTerminalAppThread = null;

        /// <summary>
        /// Temporary instrument manager used inside CheckAvailability; its finally shuts it down
        /// and nulls it before the method returns.
        /// </summary>
        private static TriPlusIIInstrumentManager m_instrument = null;
        #region Progress
        /// <summary>
        /// Reuses a form that is still open; otherwise it builds a new one centred on screen.
        /// </summary>
        public static void ShowProgressUI()
        {
            if (m_ProgressForm == null)
            {
                m_ProgressForm = new SpinningProgressForm();
                m_ProgressForm.StartPosition = FormStartPosition.CenterScreen;
            }
            m_ProgressForm.Enabled = true;
            m_ProgressForm.Show();
            // Pumps pending window messages so the form paints before the caller goes on with
            // blocking work on this same thread.
            Application.DoEvents();
        }

        /// <summary>
        /// Needs a form created by ShowProgressUI. It hides, closes and disposes that form, then
        /// nulls the field so the next show builds a new one.
        /// </summary>
        public static void HideProgressUI()
        {
            m_ProgressForm.Enabled = false;
            m_ProgressForm.Hide();
            m_ProgressForm.Close();
            m_ProgressForm.Dispose();
            m_ProgressForm = null;
        }
        #endregion

        #region Status Monitor

        /// <summary>
        /// Returns at once. The dialog itself is built and shown on an STA thread, because Windows
        /// Forms dialogs need a single-threaded apartment.
        /// </summary>
        public static void ShowStatusMonitorOnNewThread(IntPtr hParent, VirtualInstrumentManager VirtualInstrumentManager, AppEnvironment AppEnvironment, string ParentID, bool isModal, bool isSingleton, string RouterAddress, int TriPlusType)
        {
            // A thread started earlier and not yet finished makes this call a no-op; its arguments
            // are discarded.
            if (m_StatusMonitorThread != null)
            {
                return;
            }

            m_hParent = hParent;
            m_VirtualInstrumentManager = VirtualInstrumentManager;
            m_AppEnvironment = AppEnvironment;
            m_ParentID = ParentID;
            m_isModal = isModal;
            m_isSingleton = isSingleton;
            m_RouterAddress = RouterAddress;
            m_TriPlusType = TriPlusType;

            // The thread clears this reference itself when it finishes, in the normal path or in
            // its finally.
            m_StatusMonitorThread = ThreadUtility.StartThread("ShowStatusMonitorThread", false, System.Threading.ApartmentState.STA, ShowStatusMonitorThread);
        } 
        #endregion
        /// <summary>
        /// Entry method of the status-monitor thread. It holds m_Lock for the dialog's whole
        /// lifetime and reads its inputs from the static fields stored just before the thread
        /// started.
        /// </summary>
        public static void ShowStatusMonitorThread()
        {
            lock (UIUtility.m_Lock)
            {
                try
                {
                    // If a dialog already exists, the method leaves. Because the dialog is still
                    // non-null, the finally then leaves m_StatusMonitorThread as it is.
                    if (m_statusMonitorDialogThread != null)
                    {
                        return;
                    }
                    // Caption for the refusal message: from instance 2 up the instance number is
                    // appended in parentheses, so instance 3 gives the device name followed by "
                    // (3)"; lower instance IDs give the bare name.
                    string sCaption = "";
                    if (m_AppEnvironment.InstanceID >= 2)
                        sCaption = GenericUtilities.GetDeviceName(m_TriPlusType) + " (" + m_AppEnvironment.InstanceID.ToString() + ")";
                    else
                        sCaption = GenericUtilities.GetDeviceName(m_TriPlusType);

                    // With no manager the status check is skipped and the dialog opens anyway.
                    if(m_VirtualInstrumentManager!=null)
                    {
                        var status = m_VirtualInstrumentManager.TriPlusIIStatusData.VirInstStatus;
                        if (status == VirInstStatus.NotConnected || status == VirInstStatus.ConfigError)
                        {
                            MessageBox.Show(ResourceUtility.GetString("Manager_CannotOpenStatusMonitor"), sCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }

                    if (m_statusMonitorDialogThread == null)
                    {
                       // TopMost keeps the dialog above other windows, since ShowDialog below is
                       // called without an owner.
                       m_statusMonitorDialogThread = new StatusMonitorDialog2();
                       m_statusMonitorDialogThread.TopMost = true;
                       m_statusMonitorDialogThread.StartPosition = FormStartPosition.CenterScreen;
                       m_statusMonitorDialogThread.AppEnvironment = m_AppEnvironment;
                       m_statusMonitorDialogThread.VirtualInstrumentManager = m_VirtualInstrumentManager;
                       m_statusMonitorDialogThread.ParentID = m_ParentID;
                       m_statusMonitorDialogThread.IsSingleton = m_isSingleton;
                       m_statusMonitorDialogThread.DeviceName = GenericUtilities.GetDeviceName(m_TriPlusType);
                       // Initialize runs after every property is set, so it sees the environment,
                       // manager and device name.
                       m_statusMonitorDialogThread.Initialize();
                    }
                    // Blocks this thread until the user closes the dialog.
                    m_statusMonitorDialogThread.ShowDialog();

                    try
                    {
                        // Disposal is wrapped in its own try, so a failure here is only logged and
                        // both fields are still cleared below.
                        if (!m_statusMonitorDialogThread.IsDisposed)
                        {
                            LogUtility.LogMessage("UIUtility statusMonitorDialog.Dispose()");
                            m_statusMonitorDialogThread.Dispose();
                        }
                    }
                    catch (Exception exceptionLog)
                    {
                        LogUtility.LogError(exceptionLog);
                    }
                    // Clearing both references lets a later ShowStatusMonitorOnNewThread start a
                    // new thread.
                    m_statusMonitorDialogThread = null;
                    m_StatusMonitorThread = null;

                    return;
                }
                catch (Exception exception)
                {
                    LogUtility.LogError(exception);
                    // A dialog that failed to initialize or show is disposed and dropped here.
                    if (m_statusMonitorDialogThread != null)
                    {
                        m_statusMonitorDialogThread.Dispose();
                        m_statusMonitorDialogThread = null;
                    }
                }
                finally
                {
                    // Early exits (status check refused, or an exception) leave the dialog null.
                    // Clearing the thread reference here lets a later
                    // ShowStatusMonitorOnNewThread start again. The normal path has already
                    // cleared both fields above.
                    if (m_statusMonitorDialogThread == null)
                    {
                        m_StatusMonitorThread = null;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the caller's thread under m_Lock. In modal mode it blocks until the user closes
        /// the dialog; in non-modal mode it swaps in a new m_StatusMonitorDialog and returns while
        /// that dialog stays open.
        /// </summary>
        public static void ShowStatusMonitor(IntPtr hParent, VirtualInstrumentManager VirtualInstrumentManager, AppEnvironment AppEnvironment, string ParentID, bool isModal, bool isSingleton, string RouterAddress, int TriPlusType)
        {
            lock (UIUtility.m_Lock)
            {
                // Starts null within each call, so the modal branch always builds a new dialog.
                StatusMonitorDialog2 statusMonitorDialog = null;
                try
                {
                    string sCaption = "";
                    // Same caption rule as in ShowStatusMonitorThread.
                    if (AppEnvironment.InstanceID >= 2)
                        sCaption = GenericUtilities.GetDeviceName(TriPlusType) + " (" + AppEnvironment.InstanceID.ToString() + ")";
                    else
                        sCaption = GenericUtilities.GetDeviceName(TriPlusType);

                    if (VirtualInstrumentManager != null)
                    {
                        var status = VirtualInstrumentManager.TriPlusIIStatusData.VirInstStatus;
                        if (status == VirInstStatus.NotConnected || status == VirInstStatus.ConfigError)
                        {
                            MessageBox.Show(ResourceUtility.GetString("Manager_CannotOpenStatusMonitor"), sCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }

                    // Modal: a local dialog is shown, disposed and dropped within this call, and
                    // no static field is touched.
                    if (isModal)
                    {
                        if (statusMonitorDialog == null)
                        {
                            statusMonitorDialog = new StatusMonitorDialog2();
                            statusMonitorDialog.StartPosition = FormStartPosition.CenterScreen;
                            statusMonitorDialog.AppEnvironment = AppEnvironment;
                            statusMonitorDialog.VirtualInstrumentManager = VirtualInstrumentManager;
                            statusMonitorDialog.ParentID = ParentID;
                            statusMonitorDialog.IsSingleton = isSingleton;
                            statusMonitorDialog.DeviceName = GenericUtilities.GetDeviceName(TriPlusType);
                            statusMonitorDialog.Initialize();
                        }
                        // Blocks the caller until the dialog is closed, while m_Lock is held.
                        statusMonitorDialog.ShowDialog();

                        try
                        {
                            if (!statusMonitorDialog.IsDisposed)
                            {
                                LogUtility.LogMessage("UIUtility statusMonitorDialog.Dispose()");
                                statusMonitorDialog.Dispose();
                            }
                        }
                        catch (Exception exceptionLog)
                        {
                            LogUtility.LogError(exceptionLog);
                        }
                        statusMonitorDialog = null;

                    }
                    else
                    {

                        // Replaces any earlier non-modal dialog. Shutdown runs only when the
                        // dialog reports IsInit, and Dispose is skipped when it is already
                        // disposed.
                        if (m_StatusMonitorDialog != null)
                        {
                            if (m_StatusMonitorDialog.IsInit)
                            {
                                m_StatusMonitorDialog.Shutdown();
                            }

                            if (!m_StatusMonitorDialog.IsDisposed)
                            {
                                    LogUtility.LogMessage("UIUtility m_StatusMonitorDialog.Dispose()");
                                    m_StatusMonitorDialog.Dispose();
                            }
                            m_StatusMonitorDialog = null;

                        }

                        // Always true here, because the block above nulls the field whenever it
                        // was set.
                        if (m_StatusMonitorDialog == null)
                        {
                            m_StatusMonitorDialog = new StatusMonitorDialog2();
                            m_StatusMonitorDialog.StartPosition = FormStartPosition.CenterScreen;
                            m_StatusMonitorDialog.AppEnvironment = AppEnvironment;
                            m_StatusMonitorDialog.VirtualInstrumentManager = VirtualInstrumentManager;
                            m_StatusMonitorDialog.ParentID = ParentID;
                            m_StatusMonitorDialog.IsSingleton = isSingleton;
                            m_StatusMonitorDialog.DeviceName = GenericUtilities.GetDeviceName(TriPlusType);
                            m_StatusMonitorDialog.Initialize();
                        }

                        // Control.FromHandle returns null when hParent is not a .NET control in
                        // this process; Show then displays the dialog without an owner.
                        m_StatusMonitorDialog.Hide();
                        m_StatusMonitorDialog.Show(Control.FromHandle(hParent));

                    }

                    return;
                }
                catch (Exception exception)
                {
                    // Exceptions are logged and swallowed, so the caller cannot tell a failed open
                    // from a successful one.
                    LogUtility.LogError(exception);
                }
            }
        }
        #region Methods - Public

        #region PALArchitect

        /// <summary>
        /// Checks status, builds the launcher while progress UI and a wait cursor are up, then
        /// starts the viewer unless it is already running or fails the compatibility check. It
        /// returns once the viewer is ready for input, without waiting for it to exit.
        /// </summary>
        public static void ShowPAL3DViewerApp(VirtualInstrumentManager VirtualInstrumentManager, AppEnvironment AppEnvironment, int TriPlusType)
        {
            try
            {
                string sCaption = "";
                if (AppEnvironment.InstanceID >= 2)
                    sCaption = GenericUtilities.GetDeviceName(TriPlusType) + " (" + AppEnvironment.InstanceID.ToString() + ")";
                else
                    sCaption = GenericUtilities.GetDeviceName(TriPlusType);

                if (VirtualInstrumentManager != null)
                {
                    var status = VirtualInstrumentManager.TriPlusIIStatusData.VirInstStatus;
                    if (status == VirInstStatus.NotConnected || status == VirInstStatus.ConfigError)
                    {
                        MessageBox.Show(ResourceUtility.GetString("Manager_CannotOpenStatusMonitor"), sCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                // Shown on the calling thread, so callers are expected to be UI-capable (STA)
                // threads.
                ShowProgressUI();
                Cursor save = Cursor.Current;
                IPalPlusAppsLauncherService clientLauncher = null;
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    // The service proxy's client configuration bytes become an exchange package, a
                    // client driver is created from it, and the launcher is taken from the
                    // driver's services. If any step throws, clientLauncher stays null and the
                    // method returns below.
                    clientLauncher = ScriptingFactory.CreateClientDriver(ExchangeDataPackage.FromByteArray(VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.GetClientConfiguration()))
                        .Services.GetService<IPalPlusAppsLauncherService>();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                finally
                {
                    // Restored in finally so the cursor and progress form are reset even when
                    // building the launcher fails.
                    Cursor.Current = save;
                    HideProgressUI();
                }
                if (clientLauncher == null)
                {
                    return;
                }

                // A viewer that is already running is left alone; no second instance is started.
                if (clientLauncher.IsStarted(Pal3DViewerAppInfo.Name))
                {
                    return;
                }

                var message = string.Empty;
                // CheckCompatibility fills message with its reason for refusing, and that reason
                // goes into the log.
                if (!clientLauncher.CheckCompatibility(ref message))
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "Pal3DViewerAppInfo - clientLauncher.CheckCompatibility - " + message);
                    return;
                }
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " Pal3DViewerAppInfo Launch Begin");
                using (new WaitCursorBlock())
                {
                    // WaitForInputIdle returns once the launched app can take input, and the wait
                    // cursor covers that wait.
                    clientLauncher.Start(Pal3DViewerAppInfo.Name).WaitForInputIdle();
                }
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " Pal3DViewerAppInfo Launch End");
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
        }

        #endregion

        #region Virtual Terminal

        public static void ShowTerminalAppOnNewThread(VirtualInstrumentManager VirtualInstrumentManager, AppEnvironment AppEnvironment, int TriPlusType,bool isConnected, bool isReadOnly)
        {
            // Only one terminal thread at a time. A second call while it runs is logged and
            // ignored.
            if (m_ShowTerminalAppThread != null && m_ShowTerminalAppThread.IsAlive)
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "m_ShowTerminalAppThread != null");
                return;
            }

            // These values overwrite the shared fields, including any a status-monitor launch
            // stored earlier.
            m_VirtualInstrumentManager = VirtualInstrumentManager;
            m_AppEnvironment = AppEnvironment;
            m_TriPlusType = TriPlusType;
            m_isConnected = isConnected;
            m_isReadOnly = isReadOnly;

            // The terminal runs on its own STA thread, so the caller is not blocked while the
            // terminal stays open.
            m_ShowTerminalAppThread = ThreadUtility.StartThread("ShowTerminalAppThread", false, System.Threading.ApartmentState.STA, ShowTerminalAppThread);
        }

        /// <summary>
        /// Thread entry: forwards the arguments stored by ShowTerminalAppOnNewThread.
        /// </summary>
        private static void ShowTerminalAppThread()
        {
            UIUtility.ShowTerminalApp(m_VirtualInstrumentManager, m_AppEnvironment, m_TriPlusType, m_isConnected, m_isReadOnly);
        } 
        /// <summary>
        /// Blocks until the terminal app exits. It refuses when the status is bad, the launcher
        /// can't be built, the terminal is already started, isConnected is true, or compatibility
        /// fails. Unless read-only, it takes the maintenance flag before launch and releases it
        /// afterwards.
        /// </summary>
        public static void ShowTerminalApp(VirtualInstrumentManager VirtualInstrumentManager, AppEnvironment AppEnvironment, int TriPlusType, bool isConnected, bool isReadOnly)
        {
            try
            {
            // Only logged: a leftover handle does not stop the launch.
            if (m_palApp != null)
            {
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "TerminalAppInfo palApp != null");
              }
                string sCaption = "";
                if (AppEnvironment.InstanceID >= 2)
                    sCaption = GenericUtilities.GetDeviceName(TriPlusType) + " (" + AppEnvironment.InstanceID.ToString() + ")";
                else
                    sCaption = GenericUtilities.GetDeviceName(TriPlusType);

                if (VirtualInstrumentManager != null)
                {
                    var status = VirtualInstrumentManager.TriPlusIIStatusData.VirInstStatus;
                    if (status == VirInstStatus.NotConnected || status == VirInstStatus.ConfigError)
                    {
                        MessageBox.Show(ResourceUtility.GetString("Manager_CannotOpenVirtualTerminal"), sCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                // Progress form and wait cursor belong to this thread, which is the STA terminal
                // thread when the call comes through ShowTerminalAppOnNewThread.
                ShowProgressUI();
                Cursor save = Cursor.Current;
                IPalPlusAppsLauncherService clientLauncher = null;
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    clientLauncher = ScriptingFactory.CreateClientDriver(ExchangeDataPackage.FromByteArray(VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.GetClientConfiguration()))
                    .Services.GetService<IPalPlusAppsLauncherService>();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                finally
                {
                    Cursor.Current = save;
                    HideProgressUI();
                }
                if (clientLauncher == null)
                {
                    return;
                }
                if (clientLauncher.IsStarted(TerminalAppInfo.Name))
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "TerminalAppInfo clientLauncher.IsStarted(TerminalAppInfo.Name)");
                    return;
                }
                else if (isConnected)
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "TerminalAppInfo isConnected");
                    return;
                }
                var message = string.Empty;
                if (!clientLauncher.CheckCompatibility(ref message))
                {
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + "TerminalAppInfo clientLauncher.CheckCompatibility - " + message);
                    return;
                }

                try
                {
                    // For non-read-only sessions, SetVirtualTerminalConnected(true) must return
                    // true before launch; on false the user sees the maintenance-lock message and
                    // nothing starts.
                    if (!isReadOnly && !VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.SetVirtualTerminalConnected(true))
                    {
                        MessageBox.Show(ResourceUtility.GetString("Manager_CannotGetMaintenanceLock"), sCaption);
                        return;
                    }
                    LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " TerminalAppInfo is opened");
                    using (new WaitCursorBlock())
                    {
                        // Start and the wait for input idle run under the wait cursor;
                        // WaitForFinish then blocks outside it until the terminal app ends.
                        m_palApp = clientLauncher.Start(TerminalAppInfo.Name);
                        m_palApp.WaitForInputIdle();
                    }
                    m_palApp.WaitForFinish();
                }
                catch (Exception ex)
                {
                    LogUtility.LogError(ex);
                }
                finally
                {
                    // Reached on every path past the lock attempt, including exceptions and the
                    // refused-lock return, so a non-read-only session resets the flag to false
                    // each time.
                    if (!isReadOnly)
                    {
                        VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.SetVirtualTerminalConnected(false);
                    }

                    // Closes the app handle and clears it, so the next call sees no leftover
                    // handle.
                    if (m_palApp != null)
                    {
                        m_palApp.Close();
                        m_palApp = null;
                    }
                }
                LogUtility.LogMessage("InstID:" + AppEnvironment.InstID.ToString() + " ViewID:" + AppEnvironment.ViewID.ToString() + " TerminalAppInfo is closed");

            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
            }
            finally
            {
                // Runs on every exit path, including the early refusals, so the next
                // ShowTerminalAppOnNewThread may start again.
                m_ShowTerminalAppThread = null;
            }
        }
        #endregion
        #region Connection
        /// <summary>
        /// Check the connection TCP/IP instrument
        /// </summary>
        public static bool CheckAvailability(AppEnvironment appEnvironment, TriPlusIIConfigurationData configData, VirtualInstrumentManager virtualInstrumentManager)
        {
            // Starts true and is replaced by whichever check runs below; any exception turns it
            // into false.
            bool result = true;
            try
            {
                LogUtility.LogMessage("InstID:" + appEnvironment.InstID.ToString() + " ViewID:" + appEnvironment.ViewID.ToString() + " ConfigurationDialog:CheckAvailability - Try to check availability");
                string instrumentModel = "";
                // Genesis mode asks for model "GC1"; every other mode asks for "GC2".
                if (configData.InstrumentMode == eInstrumentMode.Genesis)
                {
                    instrumentModel = "GC1";
                }
                else
                {
                    instrumentModel = "GC2";
                }
                // Three routes: the service proxy when a manager and proxy exist, a local probe
                // when the service is connected elsewhere, and a local probe when there is no
                // proxy at all.
                if (virtualInstrumentManager != null && virtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy != null)
                {
                    LogUtility.LogMessage("InstID:" + appEnvironment.InstID.ToString() + " ViewID:" + appEnvironment.ViewID.ToString() + " Check using VirtualInstrumentManager");
                    // If the service already holds a connection of the same model at this address
                    // and port, the instrument counts as available without a new probe.
                    if (virtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.IsSameModelConnected(configData.IPAddress.ToString(), configData.TCPPort, instrumentModel))
                    {
                        result = true;
                    }
                    else
                    {
                        // When the service is connected to a different instrument, a temporary
                        // local manager probes the address. Otherwise the service runs the check
                        // itself.
                        if (virtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.IsConnected())
                        {
                            // The environment and type are set before Startup, and Startup runs
                            // before CheckAvailability.
                            m_instrument = new TriPlusIIInstrumentManager();
                            m_instrument.AppEnvironment = appEnvironment;
                            m_instrument.TriPlusType = configData.TriPlusType;
                            m_instrument.Startup();

                            result = m_instrument.CheckAvailability(configData.IPAddress, configData.TCPPort, instrumentModel);
                        }
                        else
                        {
                            result = virtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.CheckAvailability(configData.IPAddress.ToString(), configData.TCPPort, instrumentModel);
                        }

                    }
                }
                else
                {
                    LogUtility.LogMessage("InstID:" + appEnvironment.InstID.ToString() + " ViewID:" + appEnvironment.ViewID.ToString() + " Check using new TriPlusIIInstrumentManager instance");
                    // No service proxy is available, so a temporary local manager started the same
                    // way does the probe.
                    m_instrument = new TriPlusIIInstrumentManager();
                    m_instrument.AppEnvironment = appEnvironment;
                    m_instrument.TriPlusType = configData.TriPlusType;
                    m_instrument.Startup();

                    result = m_instrument.CheckAvailability(configData.IPAddress, configData.TCPPort, instrumentModel);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the method reports the instrument as
                // unavailable.
                result = false;
                LogUtility.LogMessage("InstID:" + appEnvironment.InstID.ToString() + " ViewID:" + appEnvironment.ViewID.ToString() + " ConfigurationDialog:ConnectToInstrument - " + ex.Message);
            }
            finally
            {
                // Whichever route created a local manager, it is shut down and released here
                // before the result is returned.
                if (m_instrument != null)
                {
                    m_instrument.Shutdown();
                    m_instrument = null;
                }
            }
            return result;
        } 
        #endregion

        #endregion

    }
}
