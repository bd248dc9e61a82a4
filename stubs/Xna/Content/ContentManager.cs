// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    /// <summary>
    /// Loads assets by name: fonts are made from system fonts, textures are read from OpenStream, and a texture
    /// that cannot be read is a blank, thinly outlined placeholder, a wide bar for the menu buttons and rows the
    /// game lays out from "menu-button" textures. Loaded assets are kept until Unload.
    /// </summary>
    public class ContentManager
    {
        private const int PlaceholderSize = 64;
        private const int BarWidth = 800;
        private const int BarHeight = 100;
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        public virtual T Load<T>(string assetName)
        {
            string key = typeof(T).Name + ":" + assetName;
            object asset;
            if (!loaded.TryGetValue(key, out asset))
                loaded[key] = asset = ReadAsset(assetName, typeof(T));
            return (T)asset;
        }

        public virtual void Unload()
        {
            foreach (object asset in loaded.Values)
            {
                IDisposable disposable = asset as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            loaded.Clear();
        }

        protected virtual Stream OpenStream(string assetName)
        {
            return null;
        }

        private object ReadAsset(string assetName, Type type)
        {
            if (type == typeof(SpriteFont))
                return CreateFont(assetName.ToLowerInvariant());
            if (type == typeof(Effect))
                return new Effect();

            try
            {
                using (Stream stream = OpenStream(assetName))
                    if (stream != null)
                        return Texture2D.FromFile(null, stream);
            }
            catch (Exception)
            {
            }
            return assetName.StartsWith("menu-button") ? CreatePlaceholder(BarWidth, BarHeight) : CreatePlaceholder(PlaceholderSize, PlaceholderSize);
        }

        private static SpriteFont CreateFont(string name)
        {
            if (name.Contains("fixed"))
                return new SpriteFont(FontFamily.GenericMonospace, 16, FontStyle.Regular);
            if (name.Contains("small"))
                return new SpriteFont(FontFamily.GenericSansSerif, 16, FontStyle.Regular);
            if (name.Contains("hitcircle"))
                return new SpriteFont(FontFamily.GenericSansSerif, 40, FontStyle.Bold);
            return new SpriteFont(FontFamily.GenericSansSerif, 20, FontStyle.Regular);
        }

        private static Texture2D CreatePlaceholder(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(System.Drawing.Color.FromArgb(160, 255, 255, 255)))
                g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
            return new Texture2D(bitmap);
        }
    }
}
