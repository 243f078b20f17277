using System;

namespace Brimerel.TriPlusII.Utilities
{
    public static class EnumToStringUtility
    {
        /// <summary>
        /// The caption of an enum value: the resource string "TypeName_Value", or the value's
        /// name when there is none.
        /// </summary>
        public static string EnumToString(Enum value)
        {
            string key = value.GetType().Name + "_" + value.ToString();
            string text = ResourceUtility.GetString(key);
            return text == key ? value.ToString() : text;
        }
    }
}
