namespace Brimerel.TriPlusII.Utilities
{
    public static class DataValueMappingUtility
    {
        /// <summary>
        /// The display text of a stored value such as an injection mode key.
        /// </summary>
        public static string DataToString(string data)
        {
            return ResourceUtility.GetString(data);
        }
    }
}
