using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Brimerel.TriPlusII.Interfaces
{
    /// <summary>
    /// The COM structured storage that the host hands in for a method document. Members are in
    /// vtable order, as far as MethodUtility needs them.
    /// </summary>
    [ComImport]
    [Guid("0000000b-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
        void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out IStream stream);
        void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string name, System.IntPtr reserved1, uint mode, uint reserved2, out IStream stream);
    }
}
