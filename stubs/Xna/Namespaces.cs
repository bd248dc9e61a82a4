// Part of the XNA stand-in (a plain stand-in for the engine and renderer): namespaces the game imports without using a type from them.
namespace Microsoft.Xna.Framework.Audio
{
    internal static class AudioNamespace
    {
    }
}

namespace Microsoft.Xna.Framework.Storage
{
    internal static class StorageNamespace
    {
    }
}

namespace Microsoft.Xna.Framework.Media
{
    internal static class MediaNamespace
    {
    }
}

namespace Microsoft.Xna.Framework.Graphics.PackedVector
{
    internal static class PackedVectorNamespace
    {
    }
}
