// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Nothing registers or asks for services in this stand-in.
    /// </summary>
    public class GameServiceContainer
    {
    }
}
