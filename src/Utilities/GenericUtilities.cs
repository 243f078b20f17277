using System.IO;
using System.Reflection;
using Brimerel.TriPlusII.Definitions;

namespace Brimerel.TriPlusII.Utilities
{
    public static class GenericUtilities
    {
        /// <summary>
        /// The device name of a TriPlusType value, for captions and messages.
        /// </summary>
        public static string GetDeviceName(int triPlusType)
        {
            return ResourceUtility.GetString("DeviceName_" + ((TriPlusType)triPlusType).ToString());
        }

        /// <summary>
        /// The folder the plug-in's assembly was loaded from (even when the host runs a shadow
        /// copy); its Data folder holds the shipped settings, templates and custom scripts.
        /// </summary>
        public static string StartupPath
        {
            get { return Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath); }
        }
    }
}
