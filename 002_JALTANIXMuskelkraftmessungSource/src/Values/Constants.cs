/*
 * Gives the generated resource manager of the program's string table, so texts can be looked up by
 * key.
 */
using System.Resources;
using JALTANIX.Muskelkraftmessung.Resources;

namespace JALTANIX.Muskelkraftmessung.Values
{
    public static class Constants
    {
        /// <summary>
        /// The program's texts (Resources/Strings.resx).
        /// </summary>
        public static ResourceManager GetResourceManager()
        {
            return Strings.ResourceManager;
        }
    }
}
