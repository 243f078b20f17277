/*
 * Enumerations shared across the client: method kinds, menu command IDs, syringe and injection
 * types, PAL communication status and TriPlus models.
 */
namespace Brimerel.TriPlusII.Definitions
{
    /// <summary>
    /// The kind of method. Its name keys the UI definition (MethodUIDef.xml) and is the script
    /// name of the built-in sampling modes.
    /// </summary>
    public enum eWorkingMode
    {
        /// <summary>
        /// Members are numbered from 0 in order, so None is 0 and Offline is 10; reordering changes
        /// any stored numeric value.
        /// </summary>
        None,
        Undefined,
        Syringe,
        Headspace,
        Fiber,
        SPMEarrow,
        IT_EX,
        Custom,
        Liquid,
        LC,
        Offline
    }

    public enum eMenuCommandID : uint
    {
        /// <summary>
        /// Later members number on from 33000, so ID_MENU_LS is 33001 and ID_GET_INFORMATION is
        /// 33024; inserting a member shifts every ID after it.
        /// </summary>
        ID_MENU = 33000,
        ID_MENU_LS,
        ID_NEW,
        ID_OPEN,
        ID_SAVE,
        ID_LOAD,
        ID_LOAD_CUSTOM,
        ID_RUNMETHOD,
        ID_FIBER_CONDITIONING,
        ID_CONDITIONING_MODE_ON,
        ID_SYRINGEWASH,
        ID_SYRINGEWASH25,
        ID_INJECT,
        ID_BARCODE,
        ID_STOP,
        ID_VALIDATEMETHOD,
        ID_EDITSAMPLER,
        ID_STATUSMONITOR,
        ID_TERMINAL,
        ID_VT_READONLY,
        ID_SAMPLERVIEW,
        ID_TRAY_CONFIGURATION,
        ID_SYRINGEEXCHANGE,
        ID_LC_SYRINGEEXCHANGE,
        ID_GET_INFORMATION
    }

    public enum eSyringeType
    {
        Liquid,
        Headspace
    }

    public enum ePALCommunicationErrorStatus : uint
    {
        /// <summary>
        /// Explicit uint values: 0 is success and 1 is the only error code.
        /// </summary>
        PAL_COMM_STATUS_OK = 0,
        PAL_COMM_STATUS_ERR = 1
    }

    public enum TriPlusType
    {
        TriPlusRSH = 0,
        TriPlus100LS = 1
    }

    public enum eEventType
    {
        Custom,
        SENT_TO_VIEW,
        SHOW_DIALOG
    }

    public enum eInjectionType
    {
        SingleLiquid,
        DualLiquid_Xcalibur
    }

    public enum eInjectionDepthMode
    {
        Standard,
        Others
    }
}
