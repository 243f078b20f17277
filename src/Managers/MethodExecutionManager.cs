/*
 * Builds the sampler's in-place Win32 menu, decides which items are enabled for the current
 * working mode and instrument state, and turns menu command IDs into actions on the method editor,
 * on dialogs or on the virtual instrument service. Offline commands (wash, inject, fiber or ITEX
 * conditioning, barcode, LC port wash) share one path: a Start method refuses if m_Thread is set,
 * a Prepare method shows a dialog and fills a CommandParameters, and RunOfflineCommand hands those
 * parameters to VirtualInstrumentManager and starts a worker thread. The completion event clears
 * m_Thread again and reports barcode results through BarcodeReadFinished. Both public manager
 * fields must be assigned before Intialize, because subscribing reads them.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using Brimerel.GCMS.Win32;

using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.DataObjects;

using Brimerel.TriPlusII.Services;
using Brimerel.TriPlusII.Views;

using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.Managers
{
	#region MethodExecutionManager Class

	/// <summary>
	/// Holds no instrument state of its own beyond the busy thread, the last offline parameters and
	/// the dialogs it reuses; everything else is read from the two public manager fields at call
	/// time.
	/// </summary>
	public class MethodExecutionManager
	{
		/// <summary>
		/// Win32 menu handle made in the constructor and filled by GetInPlaceMenu; the same handle
		/// is returned on every call.
		/// </summary>
		private IntPtr m_hMenu;

		/// <summary>
		/// Source of configuration, application environment, device name and the current method
		/// data; almost every method dereferences it, so it must be set before any call.
		/// </summary>
		public MethodEditorManager methodEditorManager;

		/// <summary>
		/// Gateway to the instrument: liveness checks, starting commands and the service proxy used
		/// for configuration reads and writes.
		/// </summary>
		public VirtualInstrumentManager VirtualInstrumentManager;

		// Event
		public event DataEventHandler BarcodeReadFinished;

		/// <summary>
		/// Guards SubscribeEvent and UnsubscribeEvent so the completion handler is attached at most
		/// once and detached only if it was attached.
		/// </summary>
		private bool isSubscribed = false;

		// Thread
		private Thread m_Thread = null;

        /// <summary>
        /// Scratch method data reused by every offline dialog; SetupOfflineCommandData refreshes it
        /// from the instrument before each dialog is shown.
        /// </summary>
        private TriPlusIIMethodData m_OfflineCommandData = null;
		/// <summary>
		/// Last result cast from a barcode read; reset to null at the start of each barcode result.
		/// </summary>
		private SampleResultInfo m_SampleResultData = null;

		/// <summary>
		/// Key under which this manager registers offline parameters with VirtualInstrumentManager
		/// and opens the status monitor.
		/// </summary>
		private string m_ParentID = "MethodExecutionManager";

		/// <summary>
		/// Parameters of the command most recently prepared; the completion handler reads its
		/// MethodName to tell a barcode read from other commands.
		/// </summary>
		private CommandParameters m_OfflineCommandParameters = new CommandParameters();

		/// <summary>
		/// Vial range and repeat count for StartRun; the range is 1-based and FirstVial must not
		/// exceed LastVial.
		/// </summary>
		public int FirstVial = 1;
		public int LastVial = 1;
		public int Repetition = 1;

		/// <summary>
		/// Dialogs are created lazily and reused across calls, except the injection dialog, which
		/// PrepareInjectOfflineSample drops after each use.
		/// </summary>
		private WashesOfflineDialog m_WashesOfflineDialog = null;
		private OpenFileDialog openFileDialog = null;
		private SampleInjectionDialog m_SampleInjectionDialog = null;
		private SPMEFiberConditioningOfflineDialog m_SPMEFiberConditioningOfflineDialog = null;
		private ITEXConditioningDialog m_ITEXConditioningDialog = null;
		/// <summary>
		/// Static, so the tray and syringe dialogs are shared by all instances; both static Prepare
		/// methods replace or release them on every call.
		/// </summary>
		private static TrayConfigurationDialog trayConfigurationDialog = null;
		private static SyringeExchangeDialog syringeExchangeDialog = null;
		private BarcodeVialDialog m_BarcodeVialDialog = null;
		/// <summary>
		/// Static lock that serializes PrepareShowSyringeExchange across all instances, so only one
		/// syringe exchange dialog runs at a time.
		/// </summary>
		private static object m_lock = new object();

		#region Constructors

		public MethodExecutionManager()
		{
			// Create the menu.
			m_hMenu = User32.CreateMenu();
		}

		/// <summary>
		/// Runs on the finalizer thread. If a command thread is still alive it asks the instrument
		/// to stop, then closes the status monitor dialog and detaches the completion handler. Any
		/// exception is logged and swallowed so finalization continues.
		/// </summary>
		~MethodExecutionManager()
		{
			try
			{
				// Stop Executing Method if necessary...
				if (m_Thread != null)
				{
					if (m_Thread.IsAlive)
					{
						// The stop request goes to the instrument rather than to the thread;
						// m_Thread is only cleared when the thread was alive.
						this.VirtualInstrumentManager.StopASOperation();
						m_Thread = null;
					}
				}
				// Close StatusMonitor
				if (UIUtility.m_StatusMonitorThread != null && UIUtility.m_StatusMonitorThread.IsAlive)
				{
                    // The status monitor dialog is closed only while its thread is running and the
                    // dialog reference exists.
                    if (UIUtility.m_statusMonitorDialogThread != null)
                    {
                        UIUtility.m_statusMonitorDialogThread.Close();
                    }
				}
				UnsubscribeEvent();
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
		}
		#endregion Constructors
		#region Properties
		/// <summary>
		/// Exposes the live field, so callers see the parameters of whichever command was prepared
		/// last.
		/// </summary>
		public CommandParameters CommandParameters { get { return m_OfflineCommandParameters; } }
		#endregion Properties
		#region Methods

		/// <summary>
		/// Must run after VirtualInstrumentManager and methodEditorManager are assigned, since
		/// SubscribeEvent reads both.
		/// </summary>
		public void Intialize()
		{
			SubscribeEvent();
		}

		/// <summary>
		/// This is called when ASM is in-place activated.
		/// </summary>
		public IntPtr GetInPlaceMenu(TriPlusIIConfigurationData config)
		{
			// Add commands.
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_NEW, EnumToStringUtility.EnumToString(eMenuCommandID.ID_NEW));
			// Items are appended in display order with separators between groups; the command ID
			// of each item is the enum value, and its caption comes from EnumToStringUtility.
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_OPEN, EnumToStringUtility.EnumToString(eMenuCommandID.ID_OPEN));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_SAVE, EnumToStringUtility.EnumToString(eMenuCommandID.ID_SAVE));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_SEPARATOR, UIntPtr.Zero, IntPtr.Zero);
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_LOAD_CUSTOM, EnumToStringUtility.EnumToString(eMenuCommandID.ID_LOAD_CUSTOM));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_SEPARATOR, UIntPtr.Zero, IntPtr.Zero);
			// LC-Special
			if (config.TriPlusType == (int)TriPlusType.TriPlusRSH)
			{
				User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_FIBER_CONDITIONING, EnumToStringUtility.EnumToString(eMenuCommandID.ID_FIBER_CONDITIONING));
				User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_CONDITIONING_MODE_ON, EnumToStringUtility.EnumToString(eMenuCommandID.ID_CONDITIONING_MODE_ON));
			}
			// LC-Special
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_SYRINGEWASH, EnumToStringUtility.EnumToString(eMenuCommandID.ID_SYRINGEWASH));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_SEPARATOR, UIntPtr.Zero, IntPtr.Zero);
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_INJECT, EnumToStringUtility.EnumToString(eMenuCommandID.ID_INJECT));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_BARCODE, EnumToStringUtility.EnumToString(eMenuCommandID.ID_BARCODE));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_STOP, EnumToStringUtility.EnumToString(eMenuCommandID.ID_STOP));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_SEPARATOR, UIntPtr.Zero, IntPtr.Zero);
			// Validate
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_VALIDATEMETHOD, EnumToStringUtility.EnumToString(eMenuCommandID.ID_VALIDATEMETHOD));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_EDITSAMPLER, EnumToStringUtility.EnumToString(eMenuCommandID.ID_EDITSAMPLER));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_SEPARATOR, UIntPtr.Zero, IntPtr.Zero);
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_STATUSMONITOR, EnumToStringUtility.EnumToString(eMenuCommandID.ID_STATUSMONITOR));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_TERMINAL, EnumToStringUtility.EnumToString(eMenuCommandID.ID_TERMINAL));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_SAMPLERVIEW, EnumToStringUtility.EnumToString(eMenuCommandID.ID_SAMPLERVIEW));
			User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_TRAY_CONFIGURATION, EnumToStringUtility.EnumToString(eMenuCommandID.ID_TRAY_CONFIGURATION));
			// LC-Special
			if (config.TriPlusType == (int)TriPlusType.TriPlusRSH)
			{
				// Exactly one syringe exchange entry is added: the RSH variant for RSH, the LC
				// variant for every other type. Both IDs lead to the same ShowSyringeExchange
				// call.
				User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_SYRINGEEXCHANGE, EnumToStringUtility.EnumToString(eMenuCommandID.ID_SYRINGEEXCHANGE));
			}
			else
			{
				User32.AppendMenu(m_hMenu, User32.MenuFlags.MF_STRING, (UIntPtr)(uint)eMenuCommandID.ID_LC_SYRINGEEXCHANGE, EnumToStringUtility.EnumToString(eMenuCommandID.ID_LC_SYRINGEEXCHANGE));
			}
			// LC-Special
			return m_hMenu;
		}

		/// <summary>
		/// Returns the caption for a menu ID. On any exception the error is logged and whatever was
		/// built so far is returned, which is an empty string if the failure came before the
		/// lookup.
		/// </summary>
		public string GetMenuString(uint id)
		{
			string val = "";
			try
			{
				// For the 100LS type the top-level caption is looked up under ID_MENU_LS instead
				// of ID_MENU.
				if (id == (uint)eMenuCommandID.ID_MENU)
				{
					if (methodEditorManager.ConfigurationData.TriPlusType == (int)TriPlusType.TriPlus100LS)
					{
						id = (uint)eMenuCommandID.ID_MENU_LS;
					}
				}

				val = EnumToStringUtility.EnumToString((eMenuCommandID)id);
				// Second and later instances get their number appended to the top menu caption of
				// either type, for example instance 3 gives "<caption>_3". Instances 0 and 1 keep the
				// plain caption.
				if ((id == (uint)(eMenuCommandID.ID_MENU) || id == (uint)(eMenuCommandID.ID_MENU_LS)) && methodEditorManager.AppEnvironment.InstanceID >= 2)
				{
					val += "_" + methodEditorManager.AppEnvironment.InstanceID.ToString();
				}
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
			return val;
		}

		/// <summary>
		/// Returns MF_ENABLED or MF_DISABLED as a uint for one menu ID. PC commands depend only on
		/// the working mode; all other IDs depend first on whether the instrument is alive and then
		/// on mode or handheld setting. The result starts as MF_DISABLED, so an exception, or an
		/// online case that sets nothing, leaves the item disabled.
		/// </summary>
		public uint GetMenuFlags(uint id, eWorkingMode workingMode, bool isDisableHandheld)
		{
			User32.MenuFlags ret = User32.MenuFlags.MF_DISABLED;
			try
			{
				//
				// PC Commands
				//
				if ((id == (uint)eMenuCommandID.ID_OPEN)
					|| (id == (uint)eMenuCommandID.ID_EDITSAMPLER)
					|| (id == (uint)eMenuCommandID.ID_SAVE)
					|| (id == (uint)eMenuCommandID.ID_NEW)
					|| (id == (uint)eMenuCommandID.ID_LOAD_CUSTOM)
					)
				{
					// Open is allowed in Undefined mode as well, so a method can be opened before
					// a mode exists; Save and Edit are not. New and Load Custom are always
					// enabled.
					switch((eMenuCommandID) id)
					{
						case eMenuCommandID.ID_OPEN:
							if ((workingMode == eWorkingMode.Syringe) 
								|| (workingMode == eWorkingMode.Headspace) 
								|| (workingMode == eWorkingMode.SPMEarrow) 
								|| (workingMode == eWorkingMode.Fiber) 
								|| (workingMode == eWorkingMode.IT_EX) 
								|| (workingMode == eWorkingMode.Undefined) )
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							else
							{
								ret = User32.MenuFlags.MF_DISABLED;
							}
							break;
						case eMenuCommandID.ID_SAVE:
						case eMenuCommandID.ID_EDITSAMPLER:
							if ((workingMode == eWorkingMode.Syringe) 
								|| (workingMode == eWorkingMode.Headspace)
								|| (workingMode == eWorkingMode.IT_EX) 
								|| (workingMode == eWorkingMode.SPMEarrow) 
								|| (workingMode == eWorkingMode.Fiber) )
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							else
							{
								ret = User32.MenuFlags.MF_DISABLED;
							}
							break;
						default:
							ret = User32.MenuFlags.MF_ENABLED;
							break;
					}
				}
				//
				// Instrument Offline Commands
				//
				else if (!this.VirtualInstrumentManager.IsInstrumentAlive())
				{
					// Instrument Offline Commands
					switch((eMenuCommandID) id)
					{
						case eMenuCommandID.ID_RUNMETHOD:
						case eMenuCommandID.ID_SYRINGEWASH:
						case eMenuCommandID.ID_INJECT:
						case eMenuCommandID.ID_STOP:
						case eMenuCommandID.ID_VALIDATEMETHOD:
						case eMenuCommandID.ID_STATUSMONITOR:
						case eMenuCommandID.ID_TERMINAL:
						case eMenuCommandID.ID_TRAY_CONFIGURATION:
						case eMenuCommandID.ID_SYRINGEWASH25:
						case eMenuCommandID.ID_FIBER_CONDITIONING:
						case eMenuCommandID.ID_BARCODE:
						case eMenuCommandID.ID_GET_INFORMATION:
						case eMenuCommandID.ID_SYRINGEEXCHANGE:
						case eMenuCommandID.ID_LC_SYRINGEEXCHANGE:
						case eMenuCommandID.ID_SAMPLERVIEW:
						case eMenuCommandID.ID_CONDITIONING_MODE_ON:
							ret = User32.MenuFlags.MF_DISABLED;
							break;
						default:
							ret = User32.MenuFlags.MF_ENABLED;
							break;
					}
				}
				else
				{
					// Instrument Online Commands
					switch((eMenuCommandID) id)
					{
						case eMenuCommandID.ID_RUNMETHOD:
						case eMenuCommandID.ID_STATUSMONITOR:
						case eMenuCommandID.ID_TRAY_CONFIGURATION:
						case eMenuCommandID.ID_GET_INFORMATION:
						case eMenuCommandID.ID_SYRINGEEXCHANGE:
						// Run, status monitor, tray configuration, information and both syringe
						// exchange IDs are enabled whenever the instrument is online, whatever the
						// mode.
						case eMenuCommandID.ID_LC_SYRINGEEXCHANGE:							
							ret = User32.MenuFlags.MF_ENABLED;
							break;
						case eMenuCommandID.ID_BARCODE:
							if ((workingMode == eWorkingMode.Syringe) 
								|| (workingMode == eWorkingMode.Headspace)
								|| (workingMode == eWorkingMode.IT_EX)
								|| (workingMode == eWorkingMode.SPMEarrow) 
								|| (workingMode == eWorkingMode.Fiber) )
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							else
							{
								ret = User32.MenuFlags.MF_DISABLED;
							}
							break;
						case eMenuCommandID.ID_SAMPLERVIEW:
							// The sampler view follows the handheld setting rather than the
							// working mode.
							if (isDisableHandheld)
							{
								ret = User32.MenuFlags.MF_DISABLED;
							}
							else
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							break;
						case eMenuCommandID.ID_SYRINGEWASH25:
						{
							if (workingMode == eWorkingMode.LC)
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							else
							{
								ret = User32.MenuFlags.MF_DISABLED;
							}
						}
							break;
						// This case has no else, so it relies on the initial MF_DISABLED; for
						// example Fiber mode leaves the wash item disabled.
						case eMenuCommandID.ID_SYRINGEWASH:
							if ((workingMode == eWorkingMode.Headspace) 
								|| (workingMode == eWorkingMode.Syringe))
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							break;
						case eMenuCommandID.ID_FIBER_CONDITIONING:
							if ((workingMode == eWorkingMode.SPMEarrow) 
								|| (workingMode == eWorkingMode.Fiber))
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							break;
						case eMenuCommandID.ID_CONDITIONING_MODE_ON:
							if (workingMode == eWorkingMode.IT_EX)
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							break;
						// Inject, Stop and Validate are also enabled in Custom mode, unlike
						// Barcode, Save and Edit.
						case eMenuCommandID.ID_INJECT:
						case eMenuCommandID.ID_STOP:
						case eMenuCommandID.ID_VALIDATEMETHOD:
							if ((workingMode == eWorkingMode.Syringe) 
								|| (workingMode == eWorkingMode.Headspace)
								|| (workingMode == eWorkingMode.SPMEarrow)
								|| (workingMode == eWorkingMode.Fiber)  
								|| (workingMode == eWorkingMode.IT_EX) 
								|| (workingMode == eWorkingMode.Custom))
							{
								ret = User32.MenuFlags.MF_ENABLED;
							}
							else
							{
								ret = User32.MenuFlags.MF_DISABLED;
							}
							break;
						default:
							ret = User32.MenuFlags.MF_ENABLED;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
			return (uint)ret;
		}

		/// <summary>
		/// This is called when ASM receives a message from the menu.
		/// </summary>
		public void ExecuteCommand(string sID)
		{
			uint id = 0;
			if (UInt32.TryParse(sID, out id))
			{
				this.ExecuteCommand(id);
			}
		}

		/// <summary>
		/// Handles only the view commands; unlike ExecuteCommand it passes the given parent window
		/// to the status monitor. Any other ID is logged as unknown.
		/// </summary>
		public void ShowUI(IntPtr hParent, uint id)
		{
			switch((eMenuCommandID)id)
			{
				case eMenuCommandID.ID_STATUSMONITOR:
					this.ShowStatusMonitor(hParent, false, "");
					break;
				case eMenuCommandID.ID_TERMINAL:
					this.ShowVirtualTerminal(this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.IsVirtualTerminalConnected(), true, this.VirtualInstrumentManager.RouterAddress());
					break;
				case eMenuCommandID.ID_TRAY_CONFIGURATION:
					this.ShowTrayConfiguration();
					break;
				case eMenuCommandID.ID_SAMPLERVIEW:
					ShowSamplerView();
					break;
				case eMenuCommandID.ID_SYRINGEEXCHANGE:
				case eMenuCommandID.ID_LC_SYRINGEEXCHANGE:
					this.ShowSyringeExchange();
					break;
				default:
					LogUtility.LogMessage("InstID:" + methodEditorManager.AppEnvironment.InstID + " ViewID:" + methodEditorManager.AppEnvironment.ViewID
						+ " MethodExecutionManager:ShowDialog - Unknown command - " + id.ToString());
			break;
			}
		}

		/// <summary>
		/// Dispatches a menu command. The return value is only meaningful for wash, stop, barcode,
		/// fiber conditioning and ITEX conditioning; every other command returns false even when it
		/// succeeds, for example ID_SAVE always yields false.
		/// </summary>
		public bool ExecuteCommand(uint id)
		{
			bool ret = false;

			switch((eMenuCommandID)id)
			{
				//
				// Instrument Commands
				//
				case eMenuCommandID.ID_LOAD:
					methodEditorManager.GetMethodFromAS();					
					break;
				case eMenuCommandID.ID_RUNMETHOD:
					methodEditorManager.SendMethodToAS();
					break;
				//
				// PC Commands
				//
				case eMenuCommandID.ID_NEW:
					NewMethodTemplate();
					break;
				case eMenuCommandID.ID_OPEN:
					methodEditorManager.LoadMethodTemplate(true,false);
					break;
				case eMenuCommandID.ID_SAVE:
					methodEditorManager.SaveMethodTemplate();
					break;
				case eMenuCommandID.ID_LOAD_CUSTOM:
					// Load Custom uses LoadCustomMethod2, which also reads the method editor data
					// from the script.
					LoadCustomMethod2();
					break;
				case eMenuCommandID.ID_SYRINGEWASH:
					ret = this.StartSyringeOfflineCleanCycle();
					break;
				case eMenuCommandID.ID_INJECT:
					InjectOfflineSample();					
					break;
				case eMenuCommandID.ID_STOP:
					ret = VirtualInstrumentManager.StopASOperation();
					break;
				case eMenuCommandID.ID_BARCODE:
					ret = ReadBarCode();
					break;
				case eMenuCommandID.ID_VALIDATEMETHOD:
					methodEditorManager.ValidateMethod(true, false);
					break;
				//
				// View Commands
				//
				case eMenuCommandID.ID_EDITSAMPLER:
					methodEditorManager.EditSamplerModule();
					break;
				case eMenuCommandID.ID_STATUSMONITOR:
					this.ShowStatusMonitor(IntPtr.Zero, false, "");					
					break;
				case eMenuCommandID.ID_SAMPLERVIEW:
					ShowSamplerView();					
					break;
				case eMenuCommandID.ID_TERMINAL:
					this.ShowVirtualTerminal(this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.IsVirtualTerminalConnected(), true, this.VirtualInstrumentManager.RouterAddress());
					break;
				case eMenuCommandID.ID_VT_READONLY:
					this.ShowReadOnlyVirtualTerminal(false, this.VirtualInstrumentManager.RouterAddress());
					break;
				case eMenuCommandID.ID_TRAY_CONFIGURATION:
					this.ShowTrayConfiguration();
					break;
				case eMenuCommandID.ID_SYRINGEEXCHANGE:
				case eMenuCommandID.ID_LC_SYRINGEEXCHANGE:
					this.ShowSyringeExchange();
					break;
				//
				// LC-Special
				//
				case eMenuCommandID.ID_SYRINGEWASH25:
					// The LC port wash returns nothing, so this command reports false.
					this.StartLCInjPortCleanCycleOffline();
					break;				

				case eMenuCommandID.ID_FIBER_CONDITIONING:
				{
					ret = this.StartFiberConditioningCycleOffline();					
					break;
				}
				case eMenuCommandID.ID_CONDITIONING_MODE_ON:
				{
					ret = this.StartITEXConditioningOffline();					
					break;
				}
				default:
					LogUtility.LogMessage("InstID:" + methodEditorManager.AppEnvironment.InstID + " ViewID:" + methodEditorManager.AppEnvironment.ViewID
						+ " MethodExecutionManager: Unknown command - " + id.ToString());
					break;
			}
			return ret;
		}

		/// <summary>
		/// Starts a vial sequence on a live instrument. It refuses while a command thread exists,
		/// rejects an invalid range without a message (FirstVial 3 with LastVial 2 returns false),
		/// and registers fresh parameters before asking the instrument to start. A non-empty string
		/// from the start call is an error shown to the user; only an empty reply launches the
		/// worker thread.
		/// </summary>
		public bool StartRun()
		{
			try
			{
				if (this.VirtualInstrumentManager.IsInstrumentAlive())
				{
					if (this.m_Thread != null)
					{
						MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunSamples"), methodEditorManager.DeviceName);
						return false;
					}
					else
					{						
						// Example: FirstVial 1, LastVial 5 passes; FirstVial 0 fails the lower
						// bound.
						if (FirstVial < 1 || LastVial < 1 || FirstVial > LastVial)
						{
							return false;
						}
						m_OfflineCommandParameters = new CommandParameters();
						m_OfflineCommandParameters.IsGetResult = false;
						// The parameters must be registered under m_ParentID before the start call
						// so the instrument side can find them.
						VirtualInstrumentManager.SetOfflineCommandParameters(m_ParentID, m_OfflineCommandParameters);
						string ret = VirtualInstrumentManager.StartRunCommandMethod(FirstVial, LastVial, Repetition);
						if (!String.IsNullOrEmpty(ret))
						{
							MessageBox.Show(ret, methodEditorManager.DeviceName);
							return false;
						}
						// launch thread
						m_Thread = ThreadUtility.StartThread("StartRun", true, ApartmentState.STA, new ThreadUtility.ThreadMethod(VirtualInstrumentManager.ProcessInProgressCommandMethod));
						return true;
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
		/// Shared launcher for offline commands. The parameters in m_OfflineCommandParameters must
		/// be filled first; they are registered under m_ParentID, the command is started, and a
		/// non-empty reply is shown as an error and stops here. On success m_Thread is set, which
		/// blocks further commands until the completion handler clears it.
		/// </summary>
		private bool RunOfflineCommand(string name, bool isValidate)
		{
			string ret = "";
			
			VirtualInstrumentManager.SetOfflineCommandParameters(m_ParentID, m_OfflineCommandParameters);
			ret = VirtualInstrumentManager.StartRunOfflineCommandMethod(isValidate);

			if (!String.IsNullOrEmpty(ret))
			{
				MessageBox.Show(ret, methodEditorManager.DeviceName);
				return false;
			}
			// launch thread
			m_Thread = ThreadUtility.StartThread(name, true, ApartmentState.STA, new ThreadUtility.ThreadMethod(VirtualInstrumentManager.ProcessInProgressCommandMethod));

			return true;
		}
		
		/// <summary>
		/// Shows the wash dialog and fills the given parameters for a syringe wash. Returns true
		/// only if the instrument is alive and the user confirms; cancel, offline or an exception
		/// returns false with the parameters partly or not at all filled.
		/// </summary>
		public bool PrepareStartSyringeOfflineCleanCycle(ref CommandParameters parameters)
		{
			try
			{
				if (this.VirtualInstrumentManager.IsInstrumentAlive())
				{
					if (m_WashesOfflineDialog == null)
					{
						m_WashesOfflineDialog = new WashesOfflineDialog();
						m_WashesOfflineDialog.StartPosition = FormStartPosition.CenterScreen;
					}

					this.SetupOfflineCommandData(ref m_OfflineCommandData);
					// Undefined is replaced by Offline so the dialog always gets a concrete mode.
					if (m_OfflineCommandData.WorkingMode == eWorkingMode.Undefined)
					{
						m_OfflineCommandData.WorkingMode = eWorkingMode.Offline;
					}
					m_WashesOfflineDialog.MainControl.SetData(m_OfflineCommandData);
					m_WashesOfflineDialog.ShowDialog();
					if (m_WashesOfflineDialog.DialogResult == DialogResult.OK)
					{
						// Pumps pending window messages after the modal dialog closes, before the
						// data is read back.
						Application.DoEvents();
						m_WashesOfflineDialog.MainControl.GetData(ref m_OfflineCommandData);

						string ini_key_name = "";
						parameters.Vials = new string[0];					
						// The command mode is either Syringe or Headspace, chosen by the syringe
						// type, so one of the two name and key pairs below is always set.
						eWorkingMode cmdWorkingMode = eWorkingMode.Syringe;
						if (m_OfflineCommandData.MethodObjects.Syringe_Module.Type == eSyringeType.Headspace)
						{
							cmdWorkingMode = eWorkingMode.Headspace;
						}
						if (cmdWorkingMode == eWorkingMode.Headspace)
						{
							parameters.MethodName = "Cmd_Headspace_Syringe_Wash";
							ini_key_name = "Offline_Command_Headspace_Syringe_Wash";
						}
						else if (cmdWorkingMode == eWorkingMode.Syringe)
						{
							parameters.MethodName = "Cmd_Syringe_Wash";
							ini_key_name = "Offline_Command_Syringe_Wash";
						}
						// The INI key selects which parameter set GetMethodParameters returns; the
						// wash takes no vials or sample parameters and no script.
						parameters.SetMethodParameters(m_OfflineCommandData.GetMethodParameters(ini_key_name, null));
						parameters.SetSampleParameters(new System.Collections.Generic.Dictionary<string, DataValue>());
						parameters.MethodScript = "";
						return true;						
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
		/// Asks the user to accept losing current data, then shows a file dialog for a method
		/// script and returns its text. Declining, cancelling or an exception gives an empty
		/// string, which callers treat as nothing to load.
		/// </summary>
		public string PrepareLoadCustomMethod()
		{
			string val = "";
			try
			{
				if (MessageBox.Show(ResourceUtility.GetString("Manager_LostData"), GenericUtilities.GetDeviceName(methodEditorManager.ConfigurationData.TriPlusType), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
				{
					return val;
				}

				// The file dialog is created once and kept, so its settings are set only on first
				// use.
				if (openFileDialog == null)
				{
					openFileDialog = new OpenFileDialog();
					openFileDialog.FileName = "";
					openFileDialog.Filter = "TriPlus Instrument Method files (*.cyc)|*.cyc|All files (*.*)|*.*";

					openFileDialog.RestoreDirectory = true;
					openFileDialog.InitialDirectory = GenericUtilities.StartupPath + @"\Data\Custom";
				}

				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					return FileUtility.ReadStringFromFile(openFileDialog.FileName);
				}
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
			return val;
		}

		/// <summary>
		/// Reads parameter definitions and the script's name and description from the service, then
		/// passes them with the script text to the method editor.
		/// </summary>
		public void LoadCustomMethod()
		{
			try
			{
				string script = this.PrepareLoadCustomMethod();
				if (string.IsNullOrEmpty(script))
					return;
				string methodDescription = "";
				string scriptName = "";
				System.Collections.Generic.IDictionary<string, TriPlusIIParameterDefinition> parameters = this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.ReadMethodScript("Custom", script, ref scriptName, ref methodDescription);
				methodEditorManager.LoadCustomMethod(parameters, scriptName, methodDescription, script);
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
		}

		/// <summary>
		/// Same as LoadCustomMethod, but also reads the method editor data as bytes and passes it
		/// along.
		/// </summary>
		public void LoadCustomMethod2()
		{
			try
			{
				string script = this.PrepareLoadCustomMethod();
				if (string.IsNullOrEmpty(script))
					return;
				string methodDescription = "";
				string scriptName = "";
				System.Collections.Generic.IDictionary<string, TriPlusIIParameterDefinition> parameters = this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.ReadMethodScript("Custom", script, ref scriptName, ref methodDescription);
				// scriptName and methodDescription are passed by ref to both reads, so the values
				// from this second read are the ones handed on.
				byte[] methodData = this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.ReadMethodEditorData("Custom", script, ref scriptName, ref methodDescription);
				methodEditorManager.LoadCustomMethod2(methodData, parameters, scriptName, methodDescription, script);
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
		}

		/// <summary>
		/// Refuses while a command thread exists; otherwise prepares a fresh parameter set through
		/// the wash dialog and runs it with validation on. Returns true only if the command was
		/// started.
		/// </summary>
		private bool StartSyringeOfflineCleanCycle()
		{
			try
			{
				if (this.m_Thread != null)
				{
					MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineCommand"), methodEditorManager.DeviceName);
					return false;
				}
				else
				{
					m_OfflineCommandParameters = new CommandParameters();
					if (PrepareStartSyringeOfflineCleanCycle(ref m_OfflineCommandParameters))
					{
						m_OfflineCommandParameters.IsGetResult = false;
						if (this.RunOfflineCommand("OfflineCommand", true))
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
		/// Offline injection. Reads the module configuration and whether the current script has a
		/// sample index parameter, then prepares and runs the injection without validation at
		/// start. The result of RunOfflineCommand is not reported.
		/// </summary>
		private void InjectOfflineSample()
		{
			try
			{
				if (m_Thread != null)
				{
					MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineInjection"), methodEditorManager.DeviceName);
					return;
				}
				byte[] config = null;
				bool hasSampleIndexParameter = true;
				// The progress UI and wait cursor cover only the service calls; the finally
				// restores both even if a call throws.
				UIUtility.ShowProgressUI();
				Cursor currentCursor = Cursor.Current;
				Cursor.Current = Cursors.WaitCursor;
				try
				{
					// If these calls throw, config stays null and hasSampleIndexParameter stays
					// true, so the vial selection dialog is still shown.
					config = this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.GetModuleConfiguration();
					var data = this.methodEditorManager.UIMethodData;
					hasSampleIndexParameter = this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.IsHasSampleIndexParameter(data.GetScripName(), data.MethodScript);
				}
				catch (Exception ex)
				{
					LogUtility.LogError(ex);
				}
				finally
				{
					Cursor.Current = currentCursor;
					UIUtility.HideProgressUI();
				}

				m_OfflineCommandParameters = new CommandParameters();
				if (PrepareInjectOfflineSample(ref m_OfflineCommandParameters, config, hasSampleIndexParameter, true))
				{
					m_OfflineCommandParameters.IsGetResult = false;
					RunOfflineCommand("InjectOfflineSample", false);
				}
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}			
		}

		/// <summary>
		/// Fills parameters for an injection of the current editor method. When the script has a
		/// sample index parameter the user picks samples in a dialog; otherwise no dialog is shown
		/// and the vial list stays empty. Returns true only if the instrument is alive, validation
		/// passes when requested, the dialog is confirmed when shown, and the script name is not
		/// empty.
		/// </summary>
		public bool PrepareInjectOfflineSample(ref CommandParameters parameters, byte[] config, bool isHasSampleIndexParameter, bool isValidateData)
		{
			try
			{
				if (this.VirtualInstrumentManager.IsInstrumentAlive())
				{
					if (isValidateData)
					{
						// Validation failure returns before any dialog is shown.
						if (!methodEditorManager.ValidateMethod(false, false))
							return false;
					}
					TriPlusIIMethodData data = methodEditorManager.UIMethodData;						

					bool ret=true;
					parameters.Vials = new string[0];
					int[] paramIndexes = new int[0];
					if (isHasSampleIndexParameter)
					{
						if (m_SampleInjectionDialog == null)
						{
							m_SampleInjectionDialog = new SampleInjectionDialog();
							m_SampleInjectionDialog.DeviceName = methodEditorManager.DeviceName;
							m_SampleInjectionDialog.StartPosition = FormStartPosition.CenterScreen;
						}
						
						m_SampleInjectionDialog.SetData(config);
						m_SampleInjectionDialog.ShowDialog();
						if (m_SampleInjectionDialog.DialogResult == DialogResult.OK)
						{
							Application.DoEvents();
							// Fills the vial list from the dialog; the returned parameter indexes
							// are not used further here.
							m_SampleInjectionDialog.GetSelectedSamples(out parameters.Vials, out paramIndexes);
							ret = true;
						}
						else
						{
							ret = false;
						}
					}
					
					if (ret)
					{
						parameters.MethodName = data.GetScripName();
						parameters.SetMethodParameters(data.GetMethodParameters());
						parameters.SetSampleParameters(new System.Collections.Generic.Dictionary<string, DataValue>());
						parameters.MethodScript = data.MethodScript;
						parameters.IsGetResult = false;
						if (!String.IsNullOrEmpty(parameters.MethodName))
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
			finally
			{
				// Dropping the dialog here means every call creates a new one, so it never keeps
				// state between injections.
				m_SampleInjectionDialog = null;				
			}
			return false;
		}

		/// <summary>
		/// Same guard and launch sequence as the wash, using the fiber conditioning dialog.
		/// </summary>
		private bool StartFiberConditioningCycleOffline()
		{
			try
			{
				if (this.m_Thread != null)
				{
					MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineCommand"), methodEditorManager.DeviceName);
					return false;
				}
				else
				{
					m_OfflineCommandParameters = new CommandParameters();
					if (PrepareStartFiberConditioningCycleOffline(ref m_OfflineCommandParameters))
					{
						m_OfflineCommandParameters.IsGetResult = false;
						if (this.RunOfflineCommand("OfflineCommand", true))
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
		/// Fills parameters for an SPME fiber conditioning cycle. The instrument needs a
		/// conditioning station and either an SPME or an SPME Arrow tool; for example, a station
		/// with only an Arrow tool passes, while no station fails with a message.
		/// </summary>
		public bool PrepareStartFiberConditioningCycleOffline(ref CommandParameters parameters)
		{
			try
			{
				if (this.VirtualInstrumentManager.IsInstrumentAlive())
				{
					if (m_SPMEFiberConditioningOfflineDialog == null)
					{
						m_SPMEFiberConditioningOfflineDialog = new SPMEFiberConditioningOfflineDialog();
						m_SPMEFiberConditioningOfflineDialog.StartPosition = FormStartPosition.CenterScreen;
					}

					this.SetupOfflineCommandData(ref m_OfflineCommandData);
					// Undefined becomes Fiber here, where the wash and barcode paths use Offline.
					if (m_OfflineCommandData.WorkingMode == eWorkingMode.Undefined)
					{
						m_OfflineCommandData.WorkingMode = eWorkingMode.Fiber;
					}
					if ((m_OfflineCommandData.InstrumentObjects.IsHasConditioningStation() == false) ||
						((m_OfflineCommandData.InstrumentObjects.IsHasSPME() == false) && (m_OfflineCommandData.InstrumentObjects.IsHasSPMEArrow() == false)))
					{
						MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineCommandSPME"), methodEditorManager.DeviceName);						
						return false;
					}
					m_SPMEFiberConditioningOfflineDialog.MainControl.SetData(m_OfflineCommandData);
					m_SPMEFiberConditioningOfflineDialog.ShowDialog();
					if (m_SPMEFiberConditioningOfflineDialog.DialogResult == DialogResult.OK)
					{
						Application.DoEvents();
						m_SPMEFiberConditioningOfflineDialog.MainControl.GetData(ref m_OfflineCommandData);

						string ini_key_name = "";
						parameters.Vials = new string[0];
						parameters.MethodName = "Cmd_Fiber_Conditioning";
						ini_key_name = "Offline_Command_Fiber_Conditioning";
						
						parameters.SetMethodParameters(m_OfflineCommandData.GetMethodParameters(ini_key_name, null));
						parameters.SetSampleParameters(new System.Collections.Generic.Dictionary<string, DataValue>());
						parameters.MethodScript = "";
						parameters.IsGetResult = false;
						return true;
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
		/// Same guard and launch sequence as the wash, using the ITEX conditioning dialog.
		/// </summary>
		private bool StartITEXConditioningOffline()
		{
			try
			{
				if (this.m_Thread != null)
				{
					MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineCommand"), methodEditorManager.DeviceName);
					return false;
				}
				else
				{
					m_OfflineCommandParameters = new CommandParameters();
					if (PrepareStartITEXConditioning(ref m_OfflineCommandParameters))
					{
						m_OfflineCommandParameters.IsGetResult = false;
						if (this.RunOfflineCommand("OfflineCommand", true))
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
		/// Fills parameters for ITEX conditioning; an instrument without ITEX gets a message and
		/// false before the dialog is shown.
		/// </summary>
		public bool PrepareStartITEXConditioning(ref CommandParameters parameters)
		{
			try
			{
				if (this.VirtualInstrumentManager.IsInstrumentAlive())
				{
					if (m_ITEXConditioningDialog == null)
					{
						m_ITEXConditioningDialog = new ITEXConditioningDialog();
						m_ITEXConditioningDialog.StartPosition = FormStartPosition.CenterScreen;
					}

					this.SetupOfflineCommandData(ref m_OfflineCommandData);
					if (m_OfflineCommandData.WorkingMode == eWorkingMode.Undefined)
					{
						m_OfflineCommandData.WorkingMode = eWorkingMode.IT_EX;
					}
					if (m_OfflineCommandData.InstrumentObjects.IsHasITEX() == false)
					{
						MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineCommandITEX"), methodEditorManager.DeviceName);						
						return false;
					}
					m_ITEXConditioningDialog.MainControl.SetData(m_OfflineCommandData);
					m_ITEXConditioningDialog.ShowDialog();
					if (m_ITEXConditioningDialog.DialogResult == DialogResult.OK)
					{
						Application.DoEvents();
						m_ITEXConditioningDialog.MainControl.GetData(ref m_OfflineCommandData);

						string ini_key_name = "";
						parameters.Vials = new string[0];
						parameters.MethodName = "Cmd_ITEX_Conditioning";
						ini_key_name = "Offline_Command_ITEX_Conditioning";

						parameters.SetMethodParameters(m_OfflineCommandData.GetMethodParameters(ini_key_name, null));
						parameters.SetSampleParameters(new System.Collections.Generic.Dictionary<string, DataValue>());
						parameters.MethodScript = "";
						parameters.IsGetResult = false;
						return true;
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
		/// Starts the LC injection port wash with no dialog and no liveness check here; the
		/// parameters come straight from the refreshed offline data.
		/// </summary>
		private void StartLCInjPortCleanCycleOffline()
		{
			if (this.m_Thread != null)
			{
				MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineCommand"), methodEditorManager.DeviceName);
				return;
			}
			this.SetupOfflineCommandData(ref m_OfflineCommandData);
			m_OfflineCommandParameters = new CommandParameters();
			m_OfflineCommandParameters.MethodName = "Cmd_LC_Injection_Port_Wash";
			m_OfflineCommandParameters.SetMethodParameters(m_OfflineCommandData.GetMethodParameters("Offline_Command_LC_Injection_Port_Wash", null));
			this.RunOfflineCommand("OfflineCommand", true);
		}
		
		public void ShowSamplerView()
		{
			UIUtility.ShowPAL3DViewerApp(this.VirtualInstrumentManager, methodEditorManager.AppEnvironment, methodEditorManager.ConfigurationData.TriPlusType);
		}

		/// <summary>
		/// Opens the terminal on its own thread; only isConnected is forwarded, with the read-only
		/// flag false.
		/// </summary>
		public void ShowVirtualTerminal(bool isConnected, bool isDirectAccessServer, string routerAddress)
		{
			UIUtility.ShowTerminalAppOnNewThread(this.VirtualInstrumentManager, methodEditorManager.AppEnvironment, methodEditorManager.ConfigurationData.TriPlusType, isConnected, false);
		}

		/// <summary>
		/// Opens the terminal in read-only mode, never as connected.
		/// </summary>
		public void ShowReadOnlyVirtualTerminal(bool isDirectAccessServer, string routerAddress)
		{
			UIUtility.ShowTerminalAppOnNewThread(this.VirtualInstrumentManager, methodEditorManager.AppEnvironment, methodEditorManager.ConfigurationData.TriPlusType, false, true);
		}			

		/// <summary>
		/// Static helper that shows the tray configuration dialog for the given module
		/// configuration bytes. Only an OK result replaces value with the edited bytes and returns
		/// true; the shared dialog is dropped in finally, so each call builds a new one.
		/// </summary>
		public static bool PrepareShowTrayConfiguration(ref byte[] value)
		{
			try
			{
				if (trayConfigurationDialog == null)
				{
					trayConfigurationDialog = new TrayConfigurationDialog();
					trayConfigurationDialog.StartPosition = FormStartPosition.CenterScreen;
				}

				trayConfigurationDialog.SetData(value);
				trayConfigurationDialog.ShowDialog();

				if (trayConfigurationDialog.DialogResult == DialogResult.OK)
				{
					value = trayConfigurationDialog.GetData();
					return true;
				}
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
			finally
			{
				trayConfigurationDialog = null;
			}

			return false;
		}

		/// <summary>
		/// Reads the module configuration behind a progress UI, lets the user edit it, and writes
		/// it back only if the dialog confirmed. A failed read leaves the data null and the dialog
		/// is still shown with it.
		/// </summary>
		private void ShowTrayConfiguration()
		{
			try
			{
				byte[] mcgData = null;

				UIUtility.ShowProgressUI();
				Cursor currentCursor = Cursor.Current;
				Cursor.Current = Cursors.WaitCursor;
				try
				{
					mcgData = this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.GetModuleConfiguration();
				}
				catch (Exception ex)
				{
					LogUtility.LogError(ex);
				}
				finally
				{
					Cursor.Current = currentCursor;
					UIUtility.HideProgressUI();
				}

				if (PrepareShowTrayConfiguration(ref mcgData))
				{
					this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.SetModuleConfiguration(mcgData);
				}
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
		}

		/// <summary>
		/// Static helper under m_lock. Builds a new syringe exchange dialog each call with the
		/// title for RSH or for other types. Success depends on the control's HasFinished flag, not
		/// on the dialog result; only then is value replaced. The dialog is disposed in finally in
		/// every case.
		/// </summary>
		public static bool PrepareShowSyringeExchange(ref byte[] value, int triPlusType)
		{
			lock(m_lock)
			{
				try
				{
					syringeExchangeDialog = new SyringeExchangeDialog();
					syringeExchangeDialog.StartPosition = FormStartPosition.CenterScreen;
					if (triPlusType == (int)TriPlusType.TriPlusRSH)
					{
						syringeExchangeDialog.Title = ResourceUtility.GetString("ShowSyringeConfiguration_Title");
					}
					else
					{
						syringeExchangeDialog.Title = ResourceUtility.GetString("ShowSyringeConfiguration_Title_LS");
					}

					syringeExchangeDialog.SetData(value);
					syringeExchangeDialog.ShowDialog();

					if (syringeExchangeDialog.MainControl.HasFinished)
					{						
						value = syringeExchangeDialog.GetData();
						return true;
					}
				}
				catch (Exception ex)
				{
					LogUtility.LogError(ex);
				}
				finally
				{
					if (syringeExchangeDialog != null)
					{
						syringeExchangeDialog.Dispose();
					}
				}
            } 
			return false;
		}

		/// <summary>
		/// Runs the syringe exchange. The syringe configuration must exist and the maintenance lock
		/// must be granted before the dialog opens; a null configuration, a refused lock or an
		/// exception shows a message and stops. Confirmed data is written back with the current
		/// user name.
		/// </summary>
		private void ShowSyringeExchange()
		{
			try
			{
				byte[] config = null;

				UIUtility.ShowProgressUI();
				Cursor currentCursor = Cursor.Current;
				Cursor.Current = Cursors.WaitCursor;
				try
				{
					config = this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.GetSyringeConfiguration();
					if (config == null)
					{
						MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunExchangeSyringeCommand"), methodEditorManager.DeviceName);
						return;
					}

					// The lock is requested through SetVirtualTerminalConnected(true) and answered
					// by its bool result.
					if (!this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.SetVirtualTerminalConnected(true))
					{
						MessageBox.Show(ResourceUtility.GetString("Manager_CannotGetMaintenanceLock"), methodEditorManager.DeviceName);
						return;
					}
				}
				catch (Exception ex)
				{
					// A failed read or lock request stops the exchange as a refused one does.
					LogUtility.LogError(ex);
					MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunExchangeSyringeCommand"), methodEditorManager.DeviceName);
					return;
				}
				finally
				{
					Cursor.Current = currentCursor;
					UIUtility.HideProgressUI();
				}

				if (PrepareShowSyringeExchange(ref config, methodEditorManager.ConfigurationData.TriPlusType))
				{
					this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.SetSyringeConfiguration(config, methodEditorManager.UserName);
				}
			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
			finally
			{
				// The outer finally releases the lock on every exit, including the early returns
				// inside the inner try, so it also runs when the lock was never granted.
				this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.SetVirtualTerminalConnected(false);
			}
		}	

		public void ShowPAL3DViewerApp()
		{
			UIUtility.ShowPAL3DViewerApp(this.VirtualInstrumentManager, methodEditorManager.AppEnvironment, methodEditorManager.ConfigurationData.TriPlusType);
		}
		
		/// <summary>
		/// Opens the status monitor on the calling thread, tagged with m_ParentID.
		/// </summary>
		public void ShowStatusMonitor(IntPtr hParent, bool isModal, string routerAddress)
		{
			UIUtility.ShowStatusMonitor(hParent, this.VirtualInstrumentManager, methodEditorManager.AppEnvironment, m_ParentID, isModal, false, routerAddress, methodEditorManager.ConfigurationData.TriPlusType);
		}
		
		public void ShowStatusMonitorOnNewThread(IntPtr hParent, bool isModal, string routerAddress)
		{
			UIUtility.ShowStatusMonitorOnNewThread(hParent, this.VirtualInstrumentManager, methodEditorManager.AppEnvironment, m_ParentID, isModal, false, routerAddress, methodEditorManager.ConfigurationData.TriPlusType);
		}								

		/// <summary>
		/// Like the other offline starters, but with IsGetResult true so the completion handler
		/// receives the read result.
		/// </summary>
		private bool ReadBarCode()
		{
			try
			{
				if (this.m_Thread != null)
				{
					MessageBox.Show(ResourceUtility.GetString("Manager_CannotRunOfflineCommand"), methodEditorManager.DeviceName);
					return false;
				}
				m_OfflineCommandParameters = new CommandParameters();
				if (PrepareReadBarCode(ref m_OfflineCommandParameters))
				{
					m_OfflineCommandParameters.IsGetResult = true;
					if (this.RunOfflineCommand("OfflineCommand", true))
					{
						return true;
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
		/// Fills parameters for a barcode read. A live instrument without a barcode reader gets a
		/// message and false. After the dialog, the "tool" entry is moved from the parameter set
		/// into the method parameters and all remaining entries become sample parameters; for
		/// example {tool, vial} yields method {tool} and sample {vial}.
		/// </summary>
		public bool PrepareReadBarCode(ref CommandParameters parameters)
		{
			try
			{
				if (this.VirtualInstrumentManager.IsInstrumentAlive())
				{
					if (!this.VirtualInstrumentManager.TriPlusIIVirtualInstrumentServiceProxy.IsBarcodeAvailable())
					{
						MessageBox.Show(ResourceUtility.GetString("Manager_NoBarcode"), methodEditorManager.DeviceName);						
						return false;
					}
					if (m_BarcodeVialDialog == null)
					{
						m_BarcodeVialDialog = new BarcodeVialDialog();
						m_BarcodeVialDialog.StartPosition = FormStartPosition.CenterScreen;
					}

					this.SetupOfflineCommandData(ref m_OfflineCommandData);
					if (m_OfflineCommandData.WorkingMode == eWorkingMode.Undefined)
					{
						m_OfflineCommandData.WorkingMode = eWorkingMode.Offline;
					}
					m_BarcodeVialDialog.MainControl.SetData(m_OfflineCommandData);
					m_BarcodeVialDialog.ShowDialog();
					if (m_BarcodeVialDialog.DialogResult == DialogResult.OK)
					{						
						m_BarcodeVialDialog.MainControl.GetData(ref m_OfflineCommandData);

						string ini_key_name = "";
						parameters.Vials = new string[0];
						parameters.MethodName = "Cmd_Read_Barcode";
						ini_key_name = "Offline_Command_Read_Barcode";
						System.Collections.Generic.IDictionary<string, DataValue> param = m_OfflineCommandData.GetMethodParameters(ini_key_name, null);
						System.Collections.Generic.IDictionary<string, DataValue> methodParam = new System.Collections.Generic.Dictionary<string, DataValue>();
                        
						parameters.MethodScript = "";
						// Without a "tool" key the method parameters stay empty and every entry
						// goes to the sample parameters.
						if (param.ContainsKey("tool"))
						{
							methodParam.Add("tool", param["tool"]);
							param.Remove("tool");
						}
						parameters.SetMethodParameters(methodParam);
						parameters.SetSampleParameters(param);
						parameters.IsGetResult = true;
						return true;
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
		/// Called when an offline command finishes. A non-empty msg is treated as an error text:
		/// barcode listeners get the not-readable text and the user sees the message. An empty msg
		/// means a result; only a barcode read uses it, formatting the value or keeping the
		/// not-readable text.
		/// </summary>
		private void VirtualInstrumentManager_RunOfflineCommandCompletedEvent(string msg, object result)
		{
			try
			{
				// This default is what barcode listeners receive on the error path.
				string strResult = ResourceUtility.GetString("Manager_BarcodeNotReadable");
				if (!String.IsNullOrEmpty(msg))
				{
					if (this.m_OfflineCommandParameters.MethodName == "Cmd_Read_Barcode")
					{
						if (BarcodeReadFinished != null)
						{
							DataEventArgs e = new DataEventArgs("Barcode", strResult);
							BarcodeReadFinished(this, e);
						}
					}

					if (!String.IsNullOrEmpty(this.m_OfflineCommandParameters.MethodName))
					{
						// The error is shown only when a command name was set.
						MessageBox.Show(GenericUtilities.GetDeviceName(methodEditorManager.ConfigurationData.TriPlusType) + " - " + msg, methodEditorManager.DeviceName);
					}
				}
				// Result
				else
				{
					if (this.m_OfflineCommandParameters.MethodName == "Cmd_Read_Barcode")
					{
						strResult = ResourceUtility.GetString("Manager_BarcodeNotReadable");
						m_SampleResultData = null;
						if (result != null)
						{
							m_SampleResultData = result as SampleResultInfo;
						}
						// A result that is not a SampleResultInfo, has no Data, or whose Data
						// prints as empty keeps the not-readable text.
						if (m_SampleResultData != null
							&& m_SampleResultData.Data != null
							&& !String.IsNullOrEmpty(m_SampleResultData.Data.ToString()))
						{
                            strResult = String.Format(ResourceUtility.GetString("Manager_BarcodeValue"), m_SampleResultData.Data.ToString());
						}

						if (BarcodeReadFinished != null)
						{
							DataEventArgs e = new DataEventArgs("Barcode", strResult);
							BarcodeReadFinished(this, e);
						}
						MessageBox.Show(strResult, methodEditorManager.DeviceName);
					}
				}

			}
			catch (Exception ex)
			{
				LogUtility.LogError(ex);
			}
			finally
			{				
				// Clearing m_Thread here is what allows the next offline command or run to start,
				// whatever happened above.
				this.m_Thread = null;
				Brimerel.TriPlusII.Utilities.LogUtility.LogMessage("InstID:" + methodEditorManager.AppEnvironment.InstID + " ViewID:" + methodEditorManager.AppEnvironment.ViewID
						+ " MethodExecutionManager:VirtualInstrumentManager_RunOfflineCommandCompletedEvent");
			}
		}

		/// <summary>
		/// Callers pass the field by ref so that a lazily created object is stored back.
		/// </summary>
		private void SetupOfflineCommandData(ref TriPlusIIMethodData offlineCommandData)
		{
			// The object is created on first use and reused after that.
			if (offlineCommandData == null)
			{
				offlineCommandData = new TriPlusIIMethodData();
			}
			// The instrument data is loaded first, then configuration, environment and the
			// editor's current working mode are copied in, so the mode always reflects the editor
			// and callers substitute their own default when it is Undefined.
			this.VirtualInstrumentManager.GetInstrumentData(ref offlineCommandData);
            offlineCommandData.Configuration = methodEditorManager.ConfigurationData;
            offlineCommandData.AppEnvironment = methodEditorManager.AppEnvironment;
            offlineCommandData.WorkingMode = methodEditorManager.GetCurrentWorkingMode();            
        }

		#region Events		

		/// <summary>
		/// The completion handler is attached only when the instrument manager is a direct-access
		/// server; the flag is set either way, so later calls do nothing.
		/// </summary>
		private void SubscribeEvent()
		{
			if (!isSubscribed)
			{
				if (this.VirtualInstrumentManager.IsDirectAccessServer)
				{
					VirtualInstrumentManager.RunOfflineCommandCompletedEvent += new VirtualInstrumentManager.RunOfflineCommandCompleted(VirtualInstrumentManager_RunOfflineCommandCompletedEvent);
					
				}

				LogUtility.LogMessage("MethodExecutionManager:SubscribeEvent - InstID:" + methodEditorManager.AppEnvironment.InstID + " ViewID:" + methodEditorManager.AppEnvironment.ViewID);
				isSubscribed = true;
			}
		}

		/// <summary>
		/// Detaches only under the same direct-access condition used when subscribing, then clears
		/// the flag.
		/// </summary>
		private void UnsubscribeEvent()
		{
			if (isSubscribed)
			{
				if (this.VirtualInstrumentManager.IsDirectAccessServer)
				{
					VirtualInstrumentManager.RunOfflineCommandCompletedEvent -= new VirtualInstrumentManager.RunOfflineCommandCompleted(VirtualInstrumentManager_RunOfflineCommandCompletedEvent);
					
				}

				LogUtility.LogMessage("MethodExecutionManager:UnsubscribeEvent - InstID:" + methodEditorManager.AppEnvironment.InstID + " ViewID:" + methodEditorManager.AppEnvironment.ViewID);
				isSubscribed = false;
			}
		}

		#endregion Events
		/// <summary>
		/// Replaces the current method only after the user answers Yes to the data-loss question.
		/// </summary>
		private void NewMethodTemplate()
		{			
			if (MessageBox.Show(ResourceUtility.GetString("Manager_LostData"), GenericUtilities.GetDeviceName(methodEditorManager.ConfigurationData.TriPlusType), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				methodEditorManager.New();
			}
		}			
		#endregion Methods
	}

	#endregion MethodExecutionManager Class
}
