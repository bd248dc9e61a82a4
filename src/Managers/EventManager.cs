/*
 * Collects a beatmap's background, storyboard, sample, video and break events, files them into
 * per-type lists, and drives their sprites and sounds every frame. Events come in either already
 * built through Add(Event) or loaded from a file in the beatmap folder through Add(string, int).
 * Both paths register sprites with one shared SpriteManager, which Draw renders. Update is meant
 * to run once per frame: it works out whether the audio time is inside a break, fades the
 * letterbox bars and the blackness, swaps the Failing and Passing layers when the player's pass
 * state flips, and starts and resyncs videos against the audio clock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using osu.Events;
using osu.Gameplay_Elements;
using osu.Game_Modes;
using osu.Audio;
using osu.Graphics;

namespace osu.Managers
{
    class EventManager
    {
        /// <summary>
        /// Break that contains the current audio time. Update sets it and clears it to null outside
        /// breaks; it is static, so it is shared across instances.
        /// </summary>
        internal static EventBreak BreakCurrent;
        /// <summary>
        /// True when the last Update found the audio time inside a break, or before the skip
        /// boundary during play.
        /// </summary>
        internal static bool BreakMode = false;

        internal Color backgroundColour = new Color(163, 162, 255);
        internal List<EventBreak> eventBreaks;
        internal List<Event> events;
        internal List<EventSample> eventSamples;
        /// <summary>
        /// Running offset that GetIncreasingDrawDepth adds to each depth it hands out; every new
        /// manager resets it to zero.
        /// </summary>
        static float spriteDrawDepth = 0f;
        internal SpriteManager spriteManager;

        /// <summary>
        /// Holds one event list per StoryLayer value, indexed by the enum's integer value. Add and
        /// Remove keep sprite and sample events here so that Update can toggle the Failing and
        /// Passing layers.
        /// </summary>
        internal List<Event>[] storyLayerSets;

        internal List<pVideo> videoSprites;
        bool VideoPlaying = false;
        /// <summary>
        /// Depth for file-loaded backgrounds. It starts at 0.4 and grows by 0.001 on each load of
        /// an existing file, so later files layer above earlier ones.
        /// </summary>
        private float BackgroundDrawDepth;

        internal pSprite backgroundTexture;
        pSprite breakBottom;
        pSprite breakTop;

        bool failLayerAdded = true;
        /// <summary>
        /// Makes Update leave the Passing layer alone on the first pass-state change. Add has
        /// already registered those sprites and samples, so they stay as they are.
        /// </summary>
        bool firstRun = true;
        /// <summary>
        /// Last value of Player.Passing that Update acted on; layers are swapped only when the live
        /// value differs from this.
        /// </summary>
        bool passingCurrent = false;
        bool passLayerAdded = true;

        internal EventManager()
        {
            spriteDrawDepth = 0f;
            spriteManager = new SpriteManager();
            // Sized from the number of StoryLayer values so every layer cast to int has a slot.
            // The loop below fills every slot, so layer lookups never meet null.
            storyLayerSets = new List<Event>[Enum.GetValues(typeof(StoryLayer)).Length];

            for (int i = 0; i < storyLayerSets.Length; i++)
                storyLayerSets[i] = new List<Event>();

            videoSprites = new List<pVideo>();
            eventSamples = new List<EventSample>();
            eventBreaks = new List<EventBreak>();
            events = new List<Event>();
            
            backgroundTexture = new pSprite(SkinManager.Load("playfield"), FieldTypes.Window, OriginTypes.TopLeft,
                                            ClockTypes.Audio, Vector2.Zero, 0, true, backgroundColour, "debug");
            spriteManager.Add(backgroundTexture);

            // Top letterbox bar: a white texture stretched to the full window width and an eighth
            // of its height. It starts transparent, and Update fades it in during breaks.
            breakTop =
                new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 0),
                            0.5f, true, Color.TransparentBlack);
            spriteManager.Add(breakTop);
            breakTop.UseVectorScale = true;
            breakTop.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight*0.125f);
            // Placed so it ends at the default window bottom: y = h - h*0.125. A default height of
            // 480, for example, gives y = 420.
            breakBottom =
                new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game,
                            new Vector2(0, GameBase.WindowDefaultHeight - GameBase.WindowDefaultHeight*0.125f), 0.5f, true,
                            Color.TransparentBlack);
            spriteManager.Add(breakBottom);
            breakBottom.UseVectorScale = true;
            breakBottom.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight*0.125f);

            BackgroundDrawDepth = 0.4f;
        }

        internal void ChangeColour(Color col)
        {
            // Drops the first transformation before appending the new one. If the colour change is
            // the background's only transformation, repeated calls replace it instead of stacking.
            if (backgroundTexture.Transformations.Count > 0)
                backgroundTexture.Transformations.RemoveAt(0);

            backgroundTexture.Transformations.Add(new Transformation(col, col, 0, 0));
        }


        /// <summary>
        /// Adds an already-built event to the master list and the sprite manager, then files it by
        /// type. Breaks stay sorted in eventBreaks, and video sprites join videoSprites. Samples go
        /// into their layer list, the audio sample cache and eventSamples, and sprites go into
        /// their layer list. Other types live only in events.
        /// </summary>
        internal void Add(Event e)
        {
            events.Add(e);

            if (e.Sprite != null)
                spriteManager.Add(e.Sprite);

            switch (e.Type)
            {
                case EventTypes.Break:
                    eventBreaks.Add((EventBreak) e);
                    // Re-sorted on each insert so Update's scan meets breaks in order and can stop
                    // at the first one that contains the current time.
                    eventBreaks.Sort();
                    break;

                case EventTypes.Video:
                    videoSprites.Add((pVideo) e.Sprite);
                    break;

                case EventTypes.Sample:

                    storyLayerSets[(int) e.Layer].Add(e);

                    AudioEngine.SampleCache.Add(((EventSample) e).SampleCache);
                    eventSamples.Add((EventSample) e);
                    break;

                case EventTypes.Sprite:
                    storyLayerSets[(int) e.Layer].Add(e);
                    break;
            }
        }

        /// <summary>
        /// Loads a media file from the current beatmap's folder and wraps it in an event. It
        /// returns null when the file is missing, the extension is not recognised or loading
        /// throws; in the last two cases the user sees a message.
        /// </summary>
        internal Event Add(string filename, int time)
        {
            filename = BeatmapManager.Current.ContainingFolder + @"\" + filename;

            if (!File.Exists(filename))
                return null;

            // Raised before loading, so every attempt on an existing file moves the next
            // background's depth up, even one that then fails.
            BackgroundDrawDepth += 0.001f;

            try
            {
                // Lowercased so that, for example, ".PNG" matches the ".png" case.
                string fileExt = Path.GetExtension(filename).ToLower();

                Event e = null;
                pSprite s = null;

                switch (fileExt)
                {
                    case ".png":
                    case ".jpg":
                    case ".jpeg":
                        // An image becomes a sprite centred in the default window, spanning from
                        // -1 to the audio length in milliseconds.
                        e =
                            new EventSprite(
                                new pSprite(Texture2D.FromFile(GameBase.graphics.GraphicsDevice, filename),
                                            FieldTypes.GamefieldRatio, OriginTypes.Centre, ClockTypes.Audio,
                                            new Vector2(GameBase.WindowDefaultWidth/2, GameBase.WindowDefaultHeight/2)),
                                filename, -1, (int) (AudioEngine.audioLength*1000));
                        // Scales the texture so its width fills the default window width; a
                        // 1280-pixel image on a 640-wide window gets 0.5.
                        e.Sprite.CurrentScale = (float) GameBase.WindowDefaultWidth/(float) e.Sprite.Width;
                        e.Sprite.Depth = BackgroundDrawDepth;
                        break;
                    case ".avi":
                    case ".wmv":
                    case ".mpg":
                    case ".flv":
                        //add video
                        if (ConfigManager.sVideo && !ModManager.ModNoVideo)
                        {
                            try
                            {
                                s = new pVideo(filename, time);
                                s.CurrentScale = (float) GameBase.WindowDefaultWidth/(float) s.DrawWidth;
                                videoSprites.Add((pVideo) s);
                            }
                            catch (Exception)
                            {
                                GameBase.ShowMessage("Video playback failed - check your codecs.");
                            }
                        }
                        e = new EventVideo((pVideo) s, filename, time);

                        if (s != null)
                        {
                            s.Depth = BackgroundDrawDepth;
                            // Fades the video in over the first second after its start time, and
                            // out over the last second before its EndTime.
                            s.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, time, time + 1000));
                            s.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, ((pVideo) s).EndTime - 1000,
                                                                     ((pVideo) s).EndTime));
                            spriteManager.Add(s);
                            e.Sprite.Depth = BackgroundDrawDepth;
                        }

                        // Video events are added to events here and returned early, which skips
                        // the shared tail below. They are not put into storyLayerSets.
                        events.Add(e);

                        return e;
                    default:
                        // An unrecognised extension throws into the outer catch, so it ends in the
                        // same error message and null return as a failed load.
                        throw new Exception("moo");
                }

                events.Add(e);
                if (e.Sprite != null)
                    spriteManager.Add(e.Sprite);
                return e;
            }
            catch (Exception)
            {
                GameBase.ShowMessage("An error occurred while adding this file.");
            }

            return null;
        }

        /// <summary>
        /// Undoes Add by event type. It does nothing for an event not in events, and it disposes a
        /// video sprite only when that sprite was actually in videoSprites.
        /// </summary>
        internal void Remove(Event e)
        {
            if (!events.Contains(e)) return;

            events.Remove(e);

            if (e.Sprite != null)
                spriteManager.Remove(e.Sprite);

            switch (e.Type)
            {
                case EventTypes.Break:
                    eventBreaks.Remove((EventBreak) e);
                    break;
                case EventTypes.Video:
                    if (videoSprites.Remove((pVideo) e.Sprite))
                        ((pVideo) e.Sprite).Dispose();
                    break;
                case EventTypes.Sample:
                    storyLayerSets[(int) e.Layer].Remove(e);
                    AudioEngine.SampleCache.Remove(((EventSample) e).SampleCache);
                    eventSamples.Remove((EventSample) e);
                    break;
                case EventTypes.Sprite:
                    storyLayerSets[(int) e.Layer].Remove(e);
                    break;
            }
        }


        internal void Draw()
        {
            spriteManager.Draw();
        }

        /// <summary>
        /// Releases every video, clears the global sample cache, then disposes the sprite manager.
        /// Once this has run, the manager's sprites are gone.
        /// </summary>
        internal void Dispose()
        {
            foreach (pVideo v in videoSprites)
            {
                v.Dispose();
            }

            AudioEngine.ClearSampleCache();

            spriteManager.Dispose();
        }

        internal void Update()
        {
            //set if we're in break time
            bool newBreakMode = false;

            //fix for skip always breaking
            if (GameBase.GameState == GameStates.Play && AudioEngine.Time < Player.skipBoundary)
                newBreakMode = true;

            // Breaks are kept in start order, so the first one containing the audio time becomes
            // BreakCurrent.
            foreach (EventBreak eB in eventBreaks)
            {
                if (AudioEngine.Time >= eB.StartTime && AudioEngine.Time <= eB.EndTime)
                {
                    newBreakMode = true;
                    BreakCurrent = eB;
                    break;
                }
            }

            // Runs only when the pass state flips during play. On a change to passing,
            // Failing-layer sprites leave the sprite manager and their samples leave the cache; on
            // a change to failing, they come back. The Passing layer gets the opposite treatment.
            if (GameBase.GameState == GameStates.Play && Player.Passing != passingCurrent)
            {
                passingCurrent = Player.Passing;
                if (storyLayerSets[(int) StoryLayer.Failing] != null)
                {
                    foreach (Event e in storyLayerSets[(int) StoryLayer.Failing])
                    {
                        switch (e.Type)
                        {
                            case EventTypes.Sprite:
                                if (Player.Passing)
                                {
                                    spriteManager.Remove(e.Sprite);
                                }
                                else
                                {
                                    spriteManager.Add(e.Sprite);
                                }
                                break;
                            case EventTypes.Sample:
                                if (Player.Passing)
                                {
                                    AudioEngine.SampleCache.Remove(((EventSample) e).SampleCache);
                                }
                                else
                                {
                                    AudioEngine.SampleCache.Add(((EventSample) e).SampleCache);
                                }
                                break;
                        }
                    }
                }

                // On the first change, Passing-layer events are still registered from Add, so
                // toggling them is skipped.
                if (!firstRun)
                {
                    if (storyLayerSets[(int) StoryLayer.Passing] != null)
                    {
                        foreach (Event e in storyLayerSets[(int) StoryLayer.Passing])
                        {
                            switch (e.Type)
                            {
                                case EventTypes.Sprite:
                                    if (Player.Passing)
                                    {
                                        spriteManager.Add(e.Sprite);
                                    }
                                    else
                                    {
                                        spriteManager.Remove(e.Sprite);
                                    }
                                    break;
                                case EventTypes.Sample:
                                    if (Player.Passing)
                                    {
                                        AudioEngine.SampleCache.Add(((EventSample) e).SampleCache);
                                    }
                                    else
                                    {
                                        AudioEngine.SampleCache.Remove(((EventSample) e).SampleCache);
                                    }
                                    break;
                            }
                        }
                    }
                }
                firstRun = false;
            }


            BreakMode = newBreakMode;
            if (!newBreakMode) BreakCurrent = null;

            // Outside a break, blackness rises by 0.04 per call until it reaches at least 0.25;
            // from 0 that takes seven calls, ending at 0.28. The bars fade out only when they are
            // fully opaque, so a fade is not queued again while one is running.
            if (!newBreakMode && (spriteManager.Blackness < 0.25f || breakTop.CurrentColour.A == 255))
            {
                spriteManager.Blackness += 0.04f;
                if (GameBase.GameState == GameStates.Play && breakTop.CurrentColour.A == 255)
                {
                    breakTop.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, GameBase.Time - 1, GameBase.Time + 200));
                    breakBottom.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, GameBase.Time - 1, GameBase.Time + 200));
                }
            }
            else if (newBreakMode && (spriteManager.Blackness > 0 || breakTop.CurrentColour.A == 0))
            {
                spriteManager.Blackness -= 0.04f;
                if (GameBase.GameState == GameStates.Play && breakTop.CurrentColour.A == 0)
                {
                    breakTop.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time - 1, GameBase.Time + 200));
                    breakBottom.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time - 1, GameBase.Time + 200));
                }
            }


            // Recomputed every frame. It is true whenever the audio is playing or the time is
            // still negative, as in the lead-in before time zero.
            VideoPlaying = false;
            foreach (pVideo v in videoSprites)
            {
                const int tolerance = 500;

                if (AudioEngine.AudioState == AudioStates.Playing || AudioEngine.Time < 0)
                {
                    VideoPlaying = true;

                    // An untriggered video starts once the audio time reaches its StartTime, then
                    // seeks to the current position. If starting throws, the video is marked
                    // triggered so it is not retried, its sprite is taken out of drawing, and a
                    // message fades out over six seconds.
                    if (!v.Triggered && AudioEngine.Time >= v.StartTime)
                    {
                        try
                        {
                            v.Start();
                            v.SeekToCurrent();
                        }
                        catch (Exception)
                        {
                            v.Triggered = true;

                            spriteManager.Remove(v);
                            pSprite message = new pSprite(GameBase.SmallFont,
                                                          "Video playback failed - codec not available!",
                                                          FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                                          new Vector2(320f, 460f), 1f, false, Color.White);
                            message.FadeOutFromOne(6000);
                            GameBase.spriteManager.Add(message);
                        }
                    }
                }
                else if (v.Triggered)
                {
                    // When audio is neither playing nor before zero, videos that have started are
                    // paused.
                    v.Pause();
                }

                // Seeks when the decoder offset is beyond ±1000, or when the last sample differs
                // from the audio time minus StartTimeOffset by more than 500 ms. For example,
                // audio at 10000 with an offset of 2000 and a lastSample of 7300 differs by 700,
                // so it seeks.
                if (v.Triggered)
                    if (Math.Abs(v.video.offset) > 1000 ||
                        (v.video.offset != -1 &&
                         Math.Abs(v.video.lastSample - (AudioEngine.Time - v.StartTimeOffset)) > tolerance))
                        v.SeekToCurrent();
                //sync the video vaguely
            }
        }


        public void Sort()
        {
            // Orders both lists by ascending start time. List.Sort is not stable, so events with
            // equal start times may change places.
            events.Sort(delegate(Event a, Event b) { return a.StartTime.CompareTo(b.StartTime); });
            eventBreaks.Sort(delegate(EventBreak a, EventBreak b) { return a.StartTime.CompareTo(b.StartTime); });
        }

        /// <summary>
        /// Each call raises the shared offset by 0.0001 and returns 0.5 + 0.1 per layer index +
        /// offset. The third call for layer 1, for example, gives 0.6003. After 1000 calls the
        /// offset reaches 0.1, so the depths handed out reach the next layer's base.
        /// </summary>
        public static float GetIncreasingDrawDepth(StoryLayer layer)
        {
            spriteDrawDepth += 0.0001f;
            return 0.5f + (int) layer*0.1f + spriteDrawDepth;
        }
    }
}
