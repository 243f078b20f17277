/*
 * Loads the UI definition from an XML resource embedded in the assembly once, deserializes it into
 * an ItemsValue and keeps it for later calls; GetItem looks up one of its items by ID.
 */
using Brimerel.TriPlusII.DataObjects;

namespace Brimerel.TriPlusII.Utilities
{
    public static class DataDefinitionUtility
    {
        private static ItemsValue m_MethodUIDef;

        /// <summary>
        /// The embedded UI definition: one item per working mode, its children the pages.
        /// </summary>
        public static ItemsValue MethodUIDef
        {
            get
            {
                // The result is cached after the first read, so the resource stream is opened only
                // while the field is still null.
                if (m_MethodUIDef == null)
                {
                    using (System.IO.Stream stream = typeof(DataDefinitionUtility).Assembly.GetManifestResourceStream("Brimerel.TriPlusII.MethodUIDef.xml"))
                    {
                        m_MethodUIDef = (ItemsValue)ValueObjectBase.Deserialize(typeof(ItemsValue), new System.IO.StreamReader(stream).ReadToEnd());
                    }
                }
                return m_MethodUIDef;
            }
        }

        public static ItemValue GetItem(ItemsValue items, string id)
        {
            if (items == null)
            {
                return null;
            }
            return items.Items.Find(item => item.ID == id);
        }
    }
}
