/*
 * Shows a video as a centred sprite timed by the audio clock. While Running, each read of Texture
 * decodes the frame for audio time minus StartTime and copies it into the sprite's own texture.
 * Pause stops the copying, leaving the last frame shown.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.GameplayElements.Events.Video;

namespace osu.Graphics.Sprites
{
    /// <summary>
    /// A sprite showing a video file from StartTime on, each drawn frame the one the audio clock
    /// has reached.
    /// </summary>
    internal class pVideo : pSprite
    {
        internal VideoDecoder video;
        internal int StartTime;
        internal bool Triggered;
        internal bool Running;
        private Color[] pixels;

        internal pVideo(string filename, int startTime)
            : this(new VideoDecoder(filename), startTime)
        {
        }

        /// <summary>
        /// The frame texture is made at the video's size and stored as localTexture so pSprite's
        /// Dispose frees it.
        /// </summary>
        private pVideo(VideoDecoder video, int startTime)
            : base(new Texture2D(GameBase.graphics.GraphicsDevice, video.Width, video.Height, 1, ResourceUsage.None, SurfaceFormat.Color),
                   FieldTypes.GamefieldRatio, OriginTypes.Centre, ClockTypes.Audio,
                   new Vector2(GameBase.WindowDefaultWidth / 2, GameBase.WindowDefaultHeight / 2))
        {
            this.video = video;
            StartTime = startTime;
            Type = SpriteTypes.Video;
            localTexture = base.Texture;
            pixels = new Color[video.Width * video.Height];
        }

        internal int EndTime
        {
            get { return StartTime + video.Length; }
        }

        /// <summary>
        /// The audio time at which the video's own time is zero.
        /// </summary>
        internal int StartTimeOffset
        {
            get { return StartTime; }
        }

        internal override Texture2D Texture
        {
            get
            {
                if (Running)
                {
                    byte[] frame = video.GetFrame(AudioEngine.Time - StartTimeOffset);
                    if (frame != null)
                    {
                        // Four bytes per pixel are taken as R, G, B, A: pixel 2 reads bytes 8 to
                        // 11. A null frame leaves the last upload in place.
                        for (int i = 0; i < pixels.Length; i++)
                            pixels[i] = new Color(frame[i * 4], frame[i * 4 + 1], frame[i * 4 + 2], frame[i * 4 + 3]);
                        localTexture.SetData(pixels);
                    }
                }
                return base.Texture;
            }
        }

        internal void Start()
        {
            Triggered = true;
            Running = true;
        }

        internal void Pause()
        {
            Running = false;
        }

        internal void SeekToCurrent()
        {
            // Audio at 12500 with StartTime 10000 seeks the decoder to 2500, then resumes copying.
            video.Seek(AudioEngine.Time - StartTimeOffset);
            Running = true;
        }

        public new void Dispose()
        {
            video.Dispose();
            // Being new rather than an override, this runs only when called through a pVideo
            // reference.
            base.Dispose();
        }
    }
}
