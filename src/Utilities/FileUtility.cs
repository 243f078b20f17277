using System.IO;

namespace Brimerel.TriPlusII.Utilities
{
    public static class FileUtility
    {
        public static bool CreateDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            Directory.CreateDirectory(path);
            return true;
        }

        /// <summary>
        /// The whole text of a file, or an empty string when it can't be read.
        /// </summary>
        public static string ReadStringFromFile(string fileName)
        {
            try
            {
                return File.ReadAllText(fileName);
            }
            catch (IOException ex)
            {
                LogUtility.LogError(ex);
                return "";
            }
        }
    }
}
