/*
 * Supplies a single shared ResourceManager that looks up localized strings in the
 * "Torritix.Core.Localization.Strings" resources of the assembly containing this class.
 */
using System.Resources;
using System.Reflection;

namespace Torritix.Core
{
    public static class ResourceManagerFactory
    {
        public static ResourceManager GetResourceManager()
        {
            return resMan;
        }
        /// <summary>
        /// Built once during static initialization; nothing here reassigns it, so every
        /// GetResourceManager call returns this same instance.
        /// </summary>
        private static ResourceManager resMan = new ResourceManager("Torritix.Core.Localization.Strings", Assembly.GetExecutingAssembly());
    }
}
