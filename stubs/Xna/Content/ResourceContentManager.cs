// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Resources;

namespace Microsoft.Xna.Framework.Content
{
    /// <summary>
    /// Reads assets from a ResourceManager: a byte[] resource is read as an image file, an Image resource as itself.
    /// </summary>
    public class ResourceContentManager : ContentManager
    {
        private readonly ResourceManager resourceManager;

        public ResourceContentManager(GameServiceContainer services, ResourceManager resourceManager)
        {
            this.resourceManager = resourceManager;
        }

        protected override Stream OpenStream(string assetName)
        {
            object resource = resourceManager.GetObject(assetName);
            byte[] bytes = resource as byte[];
            if (bytes != null)
                return new MemoryStream(bytes);
            Image image = resource as Image;
            if (image == null)
                return null;
            MemoryStream stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            return stream;
        }
    }
}
