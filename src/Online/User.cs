/*
 * Represents a chat user, loads their ranking stats and avatar over the network, and builds the
 * row of sprites that shows them in a list. PullStats queues a string request; its callback parses
 * the pipe-separated reply, writes the info sprite's text, then either queues an avatar download
 * or redraws the avatar at once, and both paths end in UpdateAvatar. PopulateSprites creates
 * spriteInfo and the 128x128 AvatarTexture that the callback and UpdateAvatar write into, so it is
 * expected to have run before a reply arrives. SetWatchable styles Sprites[0] and so also needs
 * the sprites to exist.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;
using Microsoft.Xna.Framework;
using osu.Helpers;

namespace osu.Online
{
    class User : IComparable, IDisposable
    {
        /// <summary>
        /// Name is the key for equality, ordering and sprite tags; NameActual, from
        /// ChatEngine.UserToActual, is what the stats request sends and the label draws.
        /// </summary>
        internal string Name;
        internal string NameActual;
        internal int Id;

        private string CurrentSong = "None";

        private int Rank;
        private int RankedScore;
        private double Accuracy;

        private pSprite spriteInfo;

        internal string AvatarFilename;

        internal bool Watchable = true;

        internal bool AvatarLoaded;
        internal bool StatsLoaded;
        /// <summary>
        /// StatsLoading blocks a second request while one is in flight; StatsLoaded lets PullStats
        /// skip the request unless forced.
        /// </summary>
        private bool StatsLoading;

        public bool IsOsu;

        internal Texture2D AvatarTexture;

        public List<pSprite> Sprites;

        internal User()
        {
        }

        internal User(int id, string name)
            : this(id, name, "")
        {
        }

        internal User(int id, string name, string avatar)
        {
            Name = name;
            NameActual = ChatEngine.UserToActual(Name);

            Id = id;
            AvatarFilename = avatar;

            IsOsu = Name.Contains("-osu");
        }

        public User(string name)
            : this(-1, name, "")
        {
        }

        /// <summary>
        /// Orders users by Name alone; the cast throws InvalidCastException if obj is not a User.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Name.CompareTo(((User)obj).Name);
        }

        public void Dispose()
        {
            if (AvatarTexture != null)
                AvatarTexture.Dispose();
        }

        public override bool Equals(object obj)
        {
            // Requires the exact User type and compares only Name, so two users with different Ids
            // but the same name are equal.
            return obj != null && obj.GetType() == typeof(User) && ((User)obj).Name == Name;
        }

        /// <summary>
        /// Pulls in user stats from osu server.
        /// </summary>
        /// <returns>Whether the pull was successful/complete.</returns>
        public bool PullStats(bool force)
        {
            // Returns true when stats are already in, and false while a request is pending so
            // callers can tell it is not finished.
            if (StatsLoaded && !force)
                return true;
            if (StatsLoading)
                return false;

            StatsLoading = true;

            if (Name != "")
            {
                // The background turns crimson while loading and goes back to black when the reply
                // is handled.
                if (Sprites != null)
                    Sprites[0].StartColour = Color.Crimson;
                // The query carries NameActual plus an MD5 of NameActual joined with a fixed
                // suffix.
                var url = String.Format("http://game.example/web/osu-statoth.php?u={0}&c={1}", NameActual, osu.Helpers.MathHelper.GetMd5String(NameActual + "SALT_PLACEHOLDER"));

                StringNetRequest wc = new StringNetRequest(url);
                wc.onFinish += wc_StatsReceived;

                NetManager.AddRequest(wc);
            }

            return true;
        }

        public void UpdateAvatar()
        {
            try
            {
                // Set first, so the flag is true even when no file exists or loading throws.
                AvatarLoaded = true;
                if (AvatarFilename == "")
                    return;
                if (!File.Exists(Path.Combine("Avatars", AvatarFilename)))
                    return;

                // PNG avatars get their alpha folded into the colour below; other formats keep RGB
                // as is.
                bool isPng = Path.GetExtension(AvatarFilename) == ".png";

                Texture2D altTex;
                altTex = Texture2D.FromFile(GameBase.graphics.GraphicsDevice, Path.Combine("Avatars", AvatarFilename));

                Color[] colours = new Color[altTex.Width * altTex.Height];
                altTex.GetData<Color>(colours);

                int width = altTex.Width;
                int height = altTex.Height;

                // Centres the avatar: a 100x80 image gives borderX 14 and borderY 24. An image
                // wider than 128 gets a negative border, so the middle 128 pixels are shown and
                // the edges cropped.
                int borderX = (128 - altTex.Width) / 2;
                int borderY = (128 - altTex.Height) / 2;
                // Width and height are saved first because the source texture is disposed once its
                // pixels are copied.
                altTex.Dispose();

                Color[] dimensions = new Color[16384]; //128x128 image
                for (int u = 0; u < 128; u++)
                    for (int v = 0; v < 128; v++)
                    {
                        // A 2-pixel frame: indices 0, 1, 126 and 127 on each axis.
                        if (v < 2 || u < 2 || v > 125 || u > 125) //If we are on any of the 4 borders, set to border colour.
                            dimensions[v * 128 + u] = new Color(200, 200, 200, 150);
                        else if (u >= borderX && u < 128 - borderX && v >= borderY && v < 128 - borderY) //If we are in the image bounds, draw it.
                        {
                            // Clamping keeps the index inside the source when the size difference
                            // is odd: a 99-wide image has borderX 14, so u reaches 113 and u -
                            // borderX is 99, which is clamped to 98.
                            Color col = colours[Math.Max(0, Math.Min(height - 1, v - borderY)) * width + Math.Max(0, Math.Min(width - 1, u - borderX))];
                            // Subtracts (255 - alpha) from each channel, floored at 0, which
                            // blends onto black; for example (200,100,50,155) becomes (100,0,0)
                            // and is drawn opaque.
                            if (isPng)
                                dimensions[v * 128 + u] = new Color((byte)Math.Max(col.R - (255 - col.A), 0), (byte)Math.Max(col.G - (255 - col.A), 0), (byte)Math.Max(col.B - (255 - col.A), 0), 255);
                            else
                                dimensions[v * 128 + u] = new Color(col.R, col.G, col.B, 255);
                        }
                        else //Background colour (so transparency will work)
                        {
                            dimensions[v * 128 + u] = Color.Black;
                        }
                    }

                // Writes into the texture PopulateSprites made; if it is still null, the exception
                // is caught and printed.
                AvatarTexture.SetData<Color>(dimensions);
            }
            catch (Exception e) { Console.WriteLine(e); }
        }

        #region Events

        private void wc_StatsReceived(string _result, Exception e)
        {
            // Cleared before the error check, so a failed request can be retried.
            StatsLoading = false;
            if (e != null) return;
            try
            {
                // Marked loaded before parsing, so a malformed reply is not fetched again unless
                // forced.
                StatsLoaded = true;

                if (Sprites != null)
                    Sprites[0].StartColour = Color.Black;

                if (_result.Length > 0)
                {
                    // Fields used: 0 ranked score, 1 accuracy as a fraction, 4 rank, 5 avatar file
                    // name, where "0" means none. Accuracy "0.98765" becomes 98.77.
                    string[] s = _result.Split('|');

                    RankedScore = int.Parse(s[0], GameBase.nfi);
                    Accuracy = Math.Round(double.Parse(s[1], GameBase.nfi) * 100, 2);
                    Rank = int.Parse(s[4], GameBase.nfi);

                    AvatarFilename = s[5] == "0" ? "" : s[5];

                    // The "0,0" format adds group separators, so 1234567 is shown as 1,234,567
                    // with a comma separator.
                    spriteInfo.Text = "Rank #" + Rank + "\nScore:" + RankedScore.ToString("0,0", GameBase.nfi);

                    // Downloads only a missing, non-empty file; otherwise UpdateAvatar runs and
                    // returns early when the name is empty.
                    if (!File.Exists(Path.Combine("Avatars", AvatarFilename)) && AvatarFilename != "")
                    {
                        // Saved under the same Avatars path that UpdateAvatar reads.
                        FileNetRequest fnr = new FileNetRequest(Path.Combine("Avatars", AvatarFilename), "http://game.example/forum/download.php?avatar=" + AvatarFilename);
                        fnr.onFinish += wc_AvatarDownloadComplete;
                        NetManager.AddRequest(fnr);
                    }
                    else
                        UpdateAvatar();
                }
            }
            catch (Exception) { }
        }

        void wc_AvatarDownloadComplete(string _fileLocation, Exception e)
        {
            // A failed download leaves the placeholder frame in place.
            if (e != null) return;
            UpdateAvatar();
        }

        #endregion

        /// <returns>Whether it was created (false = updated).</returns>
        public bool PopulateSprites(Vector2 position, bool visible)
        {
            // The first call builds the sprites; later calls only move them and set their
            // visibility.
            if (Sprites == null)
            {
                Sprites = new List<pSprite>();

                // A placeholder with the grey frame and a black interior, until UpdateAvatar
                // overwrites it.
                if (AvatarTexture == null)
                {
                    AvatarTexture = new Texture2D(GameBase.graphics.GraphicsDevice, 128, 128, 1,
                    ResourceUsage.None, SurfaceFormat.Color, ResourceManagementMode.Automatic);

                    Color[] dimensions = new Color[16384]; //128x128 image
                    for (int u = 0; u < 128; u++)
                        for (int v = 0; v < 128; v++)
                        {
                            if (v < 2 || u < 2 || v > 125 || u > 125) //If we are on any of the 4 borders, set to border colour.
                                dimensions[v * 128 + u] = new Color(200, 200, 200, 150);
                            else
                                dimensions[v * 128 + u] = Color.Black;
                        }
                    AvatarTexture.SetData<Color>(dimensions);
                }

                // The background's alpha is 200 when visible and 0 when hidden; Name is passed to
                // each sprite.
                pSprite bg = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, position, 0.7F, true, new Color(0, 0, 0, visible ? (byte)200 : (byte)0), Name);
                bg.CurrentScale = 0.6f;
                bg.VectorScale = new Vector2(500, 128);
                bg.UseVectorScale = true;
                Sprites.Add(bg);

                Sprites.Add(new pSprite(GameBase.SmallFont, NameActual, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, position + new Vector2(50, 0), 0.8F, true, new Color(255, 255, 255, visible ? (byte)255 : (byte)0), Name));

                spriteInfo = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, position + new Vector2(50, 15), 0.8F, true, new Color(255, 255, 255, visible ? (byte)255 : (byte)0), Name);
                spriteInfo.CurrentScale = 0.7F;
                Sprites.Add(spriteInfo);

                // The avatar shares the row origin and sits in front of the background because of
                // its higher depth value.
                pSprite headImage = new pSprite(AvatarTexture, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, position, 0.8F, true, new Color(255, 255, 255, visible ? (byte)255 : (byte)0), Name);
                headImage.CurrentScale = 0.6f;
                Sprites.Add(headImage);

                // Called after the sprites exist because it styles Sprites[0].
                SetWatchable(Watchable);

                return true;
            }
            else
            {
                // Keeps each sprite's offset from the background: with the background at (10,10)
                // and the label at (60,10), moving to (0,100) puts the label at (50,100).
                Vector2 offset = Sprites[0].CurrentPosition;

                foreach (pSprite p in Sprites)
                {
                    p.CurrentPosition = position + (p.CurrentPosition - offset);
                    // Only alpha changes, set to 255 or 0 for every sprite, the background
                    // included.
                    p.CurrentColour = new Color(p.CurrentColour.R, p.CurrentColour.G, p.CurrentColour.B, (byte)(visible ? 255 : 0));
                }
                SetWatchable(Watchable);

                return false;
            }
        }

        public void SetWatchable(bool isWatchable)
        {
            Watchable = isWatchable;

            if (isWatchable)
            {
                Sprites[0].StartColour = Color.Black;
                // Hovering fades the background from black to lime green, with timing values 0 to
                // 100.
                Sprites[0].HoverEffect = new Transformation(Color.Black, Color.LimeGreen, 0, 100);
            }
            else
            {
                Sprites[0].StartColour = new Color(30, 30, 30, 255);
                // Unwatchable users get a dark grey background that turns red on hover.
                Sprites[0].HoverEffect = new Transformation(Sprites[0].StartColour, Color.Red, 0, 100);
            }
        }
    }
}
