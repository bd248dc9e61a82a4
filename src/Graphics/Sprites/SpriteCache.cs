using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace osu.Graphics.Sprites
{
    /// <summary>
    /// Textures loaded from files, kept by path so a file used by several sprites is read once.
    /// </summary>
    class SpriteCache
    {
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        internal static Texture2D GetTexture(string path)
        {
            Texture2D texture;
            if (!textures.TryGetValue(path, out texture))
            {
                texture = Texture2D.FromFile(GameBase.graphics.GraphicsDevice, path);
                textures[path] = texture;
            }
            return texture;
        }
    }
}
