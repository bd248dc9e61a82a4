/*
 * Loads the assembly's osu.Resource1 resources lazily, creating one ResourceManager on first
 * access and reusing it.
 */
using System.Resources;

namespace osu
{
    internal class Resource1
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new ResourceManager("osu.Resource1", typeof(Resource1).Assembly);
                return resourceManager;
            }
        }
    }
}
