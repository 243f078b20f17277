using System;
using System.IO;

namespace Brimerel.TriPlusII.Utilities
{
    /// <summary>
    /// Appends time-stamped lines to the plug-in's log file in the temporary folder.
    /// </summary>
    public static class LogUtility
    {
        private static readonly object m_Lock = new object();

        public static string LogFileName = Path.Combine(Path.GetTempPath(), "Brimerel.TriPlusII.log");

        public static void LogMessage(string message)
        {
            try
            {
                lock (m_Lock)
                {
                    File.AppendAllText(LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // Logging never stops the caller.
            }
        }

        public static void LogError(Exception ex)
        {
            LogMessage("ERROR " + ex);
        }
    }
}
