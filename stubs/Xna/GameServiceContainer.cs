// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Nothing registers services in this stand-in, so none is found.
    /// </summary>
    public class GameServiceContainer : IServiceProvider
    {
        public object GetService(Type serviceType)
        {
            return null;
        }
    }
}
