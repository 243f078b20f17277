namespace Brimerel.TriPlusII.Utilities
{
    public static class ResourceUtility
    {
        /// <summary>
        /// The string of the plug-in's resources, or the key itself when there is none.
        /// </summary>
        public static string GetString(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            return Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture) ?? key;
        }
    }
}
