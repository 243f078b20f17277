/*
 * Serializes method objects to text and stores it as UTF-8, either in a plain file or in a named
 * stream of a COM structured storage. It reads the method stream back by pulling 4096-byte chunks
 * until a read returns zero bytes. SaveMethod and SaveMethodText write separate streams of the
 * same storage; LoadMethod reads only the method stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Interfaces;

namespace Brimerel.TriPlusII.Utilities
{
    /// <summary>
    /// Reads and writes methods: as XML files, and as streams of the host's structured storage,
    /// "Method" for the method and "MethodText" for its printable text.
    /// </summary>
    public static class MethodUtility
    {
        public const string MethodStreamName = "Method";
        public const string MethodTextStreamName = "MethodText";
        // STGM_CREATE | STGM_SHARE_EXCLUSIVE | STGM_READWRITE, and STGM_SHARE_EXCLUSIVE | STGM_READ
        private const uint STGM_CREATE_WRITE = 0x1000 | 0x10 | 0x2;
        /// <summary>
        /// STGM_READ is zero, so the share-exclusive flag alone opens the stream read-only.
        /// </summary>
        private const uint STGM_OPEN_READ = 0x10;

        public static T LoadMethod<T>(IStorage storage) where T : ValueObjectBase
        {
            IStream stream;
            storage.OpenStream(MethodStreamName, IntPtr.Zero, STGM_OPEN_READ, 0, out stream);
            // A stream that was not opened gives null rather than a half-read method.
            if (stream == null)
            {
                return null;
            }
            MemoryStream content = new MemoryStream();
            byte[] buffer = new byte[4096];
            int read;
            // The loop ends on the first zero-length read, and that last pass writes zero bytes. A
            // 10000-byte stream, for example, takes reads of 4096, 4096, 1808 and 0.
            do
            {
                read = ReadStream(stream, buffer);
                content.Write(buffer, 0, read);
            } while (read > 0);
            return ValueObjectBase.Deserialize(typeof(T), Encoding.UTF8.GetString(content.ToArray())) as T;
        }

        public static bool SaveMethod<T>(IStorage storage, T method) where T : ValueObjectBase
        {
            return WriteStream(storage, MethodStreamName, method.Serialize());
        }

        public static bool SaveMethodText<T>(IStorage storage, T method) where T : TriPlusIIMethodData
        {
            return WriteStream(storage, MethodTextStreamName, string.Join(Environment.NewLine, method.GetMethodText()));
        }

        public static bool Save<T>(string fileName, T method) where T : ValueObjectBase
        {
            try
            {
                File.WriteAllText(fileName, method.Serialize(), Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                LogUtility.LogError(ex);
                return false;
            }
        }

        private static bool WriteStream(IStorage storage, string name, string text)
        {
            IStream stream;
            // The create flag replaces any stream of that name, so each save overwrites the stream
            // instead of appending to it.
            storage.CreateStream(name, STGM_CREATE_WRITE, 0, 0, out stream);
            if (stream == null)
            {
                return false;
            }
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, data.Length, IntPtr.Zero);
            return true;
        }

        private static int ReadStream(IStream stream, byte[] buffer)
        {
            // IStream.Read reports its count through a pointer. Four bytes of unmanaged memory are
            // set to zero, read back after the call and freed even if Read throws.
            IntPtr read = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                Marshal.WriteInt32(read, 0);
                stream.Read(buffer, buffer.Length, read);
                return Marshal.ReadInt32(read);
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
        }
    }
}
