/*
 * Keeps the playfield backdrop and any beatmap background images or videos in one sprite pool. The
 * constructor puts a tinted full-window playfield texture in the pool. Add loads image or video
 * files into the same pool at rising depths and also lists videos separately. Update starts
 * pending videos once audio playback reaches their start time, and Draw brightens the backdrop
 * tint on each beat before drawing the pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using osu.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;
using osu.Input;
using osu.Audio;
using osu.Help;

namespace osu.Gameplay_Elements
{
    public class BackgroundManager
    {
        public pSprite backgroundTexture;
        /// <summary>
        /// Starts at 0.5 and grows by 0.001 per Add call outside edit mode, so later backgrounds
        /// get a higher depth than earlier ones.
        /// </summary>
        private float BackgroundDrawDepth;
        public Color backgroundColour;
        public SpriteManager spriteManager;
        public List<pVideo> videoSprites;

        public BackgroundManager(Color background)
        {
            backgroundColour = background;
            spriteManager = new SpriteManager();
            videoSprites = new List<pVideo>();

            backgroundTexture = new pSprite(GameBase.content.Load<Texture2D>(@"playfield"),
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                new Vector2(0, 0),
                0.0F,
                true,
                backgroundColour);

            spriteManager.Add(backgroundTexture);

            BackgroundDrawDepth = 0.5F;
        }

        /// <summary>
        /// Create a sprite and adds it to the managed pool.
        /// </summary>
        /// <param name="filename">Name of the background image/video to load.</param>
        /// <param name="time">For videos, specify the point of the song to start playback, else -1</param>
        /// <returns>A pSprite object initialised with the loaded image or video.</returns>
        public pSprite Add(string filename, int time)
        {
            // In edit mode nothing is loaded, the depth is left unchanged and callers receive
            // null.
            if (GameBase.GameState == GameBase.States.Edit)
                return null;

            // Raised before the extension check, so an unsupported file still uses up a depth
            // step.
            BackgroundDrawDepth += 0.001F;

            string ext = Path.GetExtension(filename);
            pSprite toAdd = null;
            switch (ext)
            {
                case ".png":
                case ".jpg":
                case ".jpeg":
                    {
                        toAdd = new pSprite(Texture2D.FromFile(GameBase.graphics.GraphicsDevice, filename),
                                FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio,
                                new Vector2(GameBase.GamefieldDefaultWidth / 2, GameBase.GamefieldDefaultHeight / 8 * 3));
                    }
                    break;
                case ".avi":
                case ".wmv":
                    {
                        toAdd = new pVideo(filename, time);
                        // Also kept in videoSprites so Update can start it when the audio clock
                        // reaches its start time.
                        videoSprites.Add((pVideo)toAdd);
                    }
                    break;
                default:
                    return null;
            }

            if (toAdd != null)
            {
                toAdd.Depth = BackgroundDrawDepth;
                spriteManager.Add(toAdd);
                return toAdd;
            }

            return toAdd;

        }

        public void Draw()
        {
            double beatAdjust = 0;
            if (AudioEngine.beatSync && AudioEngine.Time >= AudioEngine.beatOffset)
            {
                // The boost is 30 on each beat and fades linearly to 0 before the next; e.g.
                // beatLength 500 and 1125 ms past beatOffset gives 2.25, fraction 0.25, so (1 -
                // 0.25) * 30 = 22.5.
                beatAdjust = (1 - (((AudioEngine.Time - AudioEngine.beatOffset) / AudioEngine.beatLength) % 1)) * 30;
            }

            // Math.Min clamps at 255 before the byte cast, e.g. 240 + 22.5 = 262.5 becomes 255
            // rather than wrapping.
            byte R = (byte)Math.Min(255, backgroundColour.R + beatAdjust);
            byte G = (byte)Math.Min(255, backgroundColour.G + beatAdjust);
            byte B = (byte)Math.Min(255, backgroundColour.B + beatAdjust);
            backgroundTexture.StartColour = new Color(R, G, B);

            spriteManager.Draw();
        }

        internal void Dispose()
        {
            spriteManager.Dispose();
        }

        public void Update()
        {
            if (AudioEngine.AudioState == AudioEngine.AudioStates.Playing)
                foreach (pVideo p in videoSprites)
                {
                    // A video is started only while audio is playing, once the audio time has
                    // reached its StartTime, and only when its Running and Triggered flags are
                    // both false.
                    if (!p.Running && !p.Triggered && AudioEngine.Time >= p.StartTime)
                        p.Start();
                }
        }
    }
}
