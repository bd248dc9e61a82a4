/*
 * Keeps a beatmap's events (breaks, backgrounds, videos, story sprites and samples) and puts their
 * sprites into one SpriteManager that Draw renders each frame. Add(Event) takes events already
 * built and files each one into the type-specific lists, while Add(string, int) builds image or
 * video events from files in the beatmap's folder and inserts them below the break bars. Update,
 * called per frame, works out break state from the audio clock, swaps the Failing and Passing
 * story layers when the player's passing state changes, fades the letterbox bars and screen
 * darkness, and starts, pauses or resyncs videos. Remove and Dispose undo what the Add methods
 * registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Configuration;
using osu.GameModes;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Managers;
using osu.GameplayElements.HitObjects;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements;

namespace osu.GameplayElements.Events
{
    class EventManager
    {
        /// <summary>
        /// Static, so other code can read whether the game is in a break (or before the first hit
        /// object) without holding this instance; Update rewrites it each frame.
        /// </summary>
        internal static bool BreakMode;
        /// <summary>
        /// The break the audio time currently falls inside; Update clears it to null once break
        /// mode ends.
        /// </summary>
        internal static EventBreak BreakCurrent;
        private pSprite breakBottom;
        private pSprite breakTop;
        internal List<EventBreak> eventBreaks;
        internal List<Event> events;
        internal List<EventSample> eventSamples;

        /// <summary>
        /// Stays true until the first frame in Play where Player.Passing differs from
        /// passingCurrent, so that first switch skips the Passing layer.
        /// </summary>
        private bool firstRun = true;
        /// <summary>
        /// Last passing state acted on; starts false, so a player who is passing on the first Play
        /// frame triggers one swap.
        /// </summary>
        private bool passingCurrent;
        internal SpriteManager spriteManager;
        /// <summary>
        /// One list per StoryLayer value, indexed by the enum cast to int; only Sprite, Colour and
        /// Sample events are filed here.
        /// </summary>
        internal List<Event>[] storyLayerSets;
        internal bool VideoPlaying;
        internal List<pVideo> videoSprites;
        internal static Color backgroundColour;
        /// <summary>
        /// Static counter shared by every layer and instance; GetIncreasingDrawDepth grows it, and
        /// only the constructor resets it.
        /// </summary>
        private static float spriteDrawDepth;
        internal static pSprite backgroundTexture;
        /// <summary>
        /// Depth given to file-loaded backgrounds; starts at 0.4 and is raised before each load,
        /// keeping it below the 0.5 break bars for the first hundred or so loads.
        /// </summary>
        private float BackgroundDrawDepth;
        internal EventManager()
        {
            backgroundColour = new Color(163, 162, 255);

            spriteDrawDepth = 0;

            spriteManager = new SpriteManager();

            // Sized from the enum's member count, so adding a StoryLayer member needs no change
            // here.
            storyLayerSets = new List<Event>[Enum.GetValues(typeof(StoryLayer)).Length];
            for (int i = 0; i < storyLayerSets.Length; i++)
                storyLayerSets[i] = new List<Event>();

            videoSprites = new List<pVideo>();
            eventSamples = new List<EventSample>();
            eventBreaks = new List<EventBreak>();
            events = new List<Event>();

            backgroundTexture = new pSprite(SkinManager.Load("playfield"), FieldTypes.Window, OriginTypes.TopLeft,
                                            ClockTypes.Audio, Vector2.Zero, 0, true, backgroundColour, @"debug");
            spriteManager.Add(backgroundTexture);


            // The two bars start fully transparent and cover the top and bottom eighth of the
            // window; Update fades them in during breaks by checking breakTop's alpha.
            breakTop = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game,
                                   new Vector2(0, 0), 0.5f, true, Color.TransparentBlack);
            spriteManager.Add(breakTop);
            breakTop.UseVectorScale = true;
            breakTop.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight*0.125f);

            breakBottom = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game,
                                      new Vector2(0, GameBase.WindowDefaultHeight*0.875f), 0.5f, true,
                                      Color.TransparentBlack);
            spriteManager.Add(breakBottom);
            breakBottom.UseVectorScale = true;
            breakBottom.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight*0.125f);

            BackgroundDrawDepth = 0.4f;
        }

        /// <summary>
        /// Swaps the first transformation on the background for a zero-length one holding the new
        /// colour; only that first entry is removed, so any later ones stay.
        /// </summary>
        internal static void ChangeColour(Color col)
        {
            if (backgroundTexture.Transformations.Count > 0)
                backgroundTexture.Transformations.RemoveAt(0);
            backgroundTexture.Transformations.Add(new Transformation(col, col, 0, 0));
            backgroundColour = col;
        }

        /// <summary>
        /// Registers an already built event: its sprite joins the sprite list, then its type
        /// decides which other lists and caches it joins.
        /// </summary>
        internal void Add(Event e)
        {
            events.Add(e);

            // A break's sprite (depth 0.02) lies behind the beatmap's background, just over the playfield.
            if (e.Type == EventTypes.Break)
                spriteManager.spriteList.Insert(spriteManager.spriteList.IndexOf(backgroundTexture) + 1, e.Sprite);
            else if (e.Sprite != null)
                spriteManager.Add(e.Sprite);

            switch (e.Type)
            {
                case EventTypes.Break:
                    eventBreaks.Add((EventBreak) e);
                    // Re-sorted on every add with the default comparer, so Update's scan meets
                    // breaks in order.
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
                case EventTypes.Colour:
                    storyLayerSets[(int) e.Layer].Add(e);
                    break;
            }
        }

        /// <summary>
        /// Loads an image or video from a path relative to the current beatmap's folder; returns
        /// null if the file is missing, the extension is unknown or loading throws.
        /// </summary>
        internal Event Add(string filename, int time)
        {
            filename = Path.Combine(BeatmapManager.Current.ContainingFolder, filename);

            if (!File.Exists(filename)) return null;

            // Each file added gets a slightly higher depth, so a background added later draws in
            // front of an earlier one. Backgrounds go in before the break bars (depth 0.5), which draw over them.
            BackgroundDrawDepth += 0.001f;

            try
            {
                string ext = Path.GetExtension(filename).ToLower();

                pVideo v = null;

                Event returning;

                switch (ext)
                {
                    case @".jpg":
                    case @".jpeg":
                    case @".png":
                        // An image lasts from -100000 until the end of the audio, which is
                        // converted from seconds to milliseconds here.
                        returning = new EventSprite(
                            new pSprite(Texture2D.FromFile(GameBase.graphics.GraphicsDevice, filename),
                                        FieldTypes.GamefieldRatio, OriginTypes.Centre, ClockTypes.Audio,
                                        new Vector2(GameBase.WindowDefaultWidth/2,
                                                    GameBase.WindowDefaultHeight/2)), filename, -100000,
                            (int) (1000*AudioEngine.audioLength));

                        ((EventSprite) returning).Sprite.CurrentScale = (float) GameBase.WindowDefaultWidth/
                                                                        (float) ((EventSprite) returning).Sprite.Width;
                        ((EventSprite) returning).Sprite.Depth = BackgroundDrawDepth;
                        break;
                    case @".avi":
                    case @".wmv":
                    case @".mpg":
                    case @".flv":
                        // If video is turned off or the pVideo constructor throws, v stays null
                        // and an EventVideo with no sprite is still returned.
                        if (ConfigManager.sVideo && !ModManager.ModNoVideo)
                            try
                            {
                                v = new pVideo(filename, time);
                                v.CurrentScale = (float) GameBase.WindowDefaultWidth/
                                                 (float) v.DrawWidth;

                                videoSprites.Add(v);
                            }
                            catch
                            {
                                GameBase.ShowMessage("Video playback failed - check your codecs.");
                            }

                        returning = new EventVideo(v, filename, time);

                        if (v != null)
                        {
                            v.Depth = BackgroundDrawDepth;
                            // Fades in over the first second from the given time and out over the
                            // last second before the video's EndTime.
                            v.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1,
                                                                     time,
                                                                     time + 1000));
                            v.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0,
                                                                     v.EndTime - 1000,
                                                                     v.EndTime));
                            // Inserted just before breakTop so the bars draw over the video.
                            spriteManager.spriteList.Insert(spriteManager.spriteList.IndexOf(breakTop), v);

                            ((EventVideo) returning).Sprite.Depth = BackgroundDrawDepth;
                        }
                        break;
                    default:
                        // Any other extension lands in the catch below, which shows a message, and
                        // the method returns null.
                        throw new Exception("moo");
                }

                // Both paths add the event to events directly rather than through Add(Event), so a
                // video is never put into videoSprites twice.
                if (returning.Type != EventTypes.Video)
                {
                    events.Add(returning);

                    if (returning.Sprite != null)
                        spriteManager.spriteList.Insert(spriteManager.spriteList.IndexOf(breakTop), returning.Sprite);
                }
                else
                    events.Add(returning);

                return returning;
            }
            catch
            {
                GameBase.ShowMessage("An error occurred while adding this file.");
            }

            return null;
        }

        /// <summary>
        /// Does nothing for an event this manager does not hold; otherwise undoes what Add(Event)
        /// registered for its type.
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
                    // The video is disposed only if it was in videoSprites, so an event whose
                    // sprite is null or was never listed is not disposed.
                    if (videoSprites.Remove((pVideo) e.Sprite))
                        ((pVideo) e.Sprite).Dispose();
                    break;
                case EventTypes.Sample:
                    storyLayerSets[(int) e.Layer].Remove(e);
                    AudioEngine.SampleCache.Remove(((EventSample) e).SampleCache);
                    eventSamples.Remove((EventSample) e);
                    break;
                case EventTypes.Sprite:
                case EventTypes.Colour:
                    storyLayerSets[(int) e.Layer].Remove(e);
                    break;
            }
        }

        internal void Draw()
        {
            spriteManager.Draw();
        }

        /// <summary>
        /// Disposes every listed video, empties the shared sample cache, then disposes the sprite
        /// manager with all sprites added here.
        /// </summary>
        internal void Dispose()
        {
            foreach (pVideo v in videoSprites)
                v.Dispose();

            AudioEngine.ClearSampleCache();
            spriteManager.Dispose();
        }

        /// <summary>
        /// Called once per frame; the order matters because BreakMode is settled before the fades
        /// that read it.
        /// </summary>
        internal void Update()
        {
            bool newBreakMode = false;

            // Time before the first hit object counts as a break while playing; this expects at
            // least one hit object in that state.
            if (GameBase.GameState == GameStates.Play &&
                AudioEngine.Time < HitObjectManager.hitObjects[0].StartTime)
                newBreakMode = true;

            foreach (EventBreak eventBreak in eventBreaks)
            {
                // Both ends are inclusive, and the first break that matches wins.
                if (AudioEngine.Time >= eventBreak.StartTime && AudioEngine.Time <= eventBreak.EndTime)
                {
                    newBreakMode = true;
                    BreakCurrent = eventBreak;
                    break;
                }
            }

            // Runs only when the passing state flips: Failing-layer items show while failing and
            // hide while passing.
            if (GameBase.GameState == GameStates.Play && Player.Passing != passingCurrent)
            {
                passingCurrent = Player.Passing;

                foreach (Event e in storyLayerSets[(int) StoryLayer.Failing])
                {
                    switch (e.Type)
                    {
                        case EventTypes.Sprite:
                            if (Player.Passing)
                                spriteManager.Remove(e.Sprite);
                            else
                                spriteManager.Add(e.Sprite);
                            break;
                        case EventTypes.Sample:
                            if (Player.Passing)
                                AudioEngine.SampleCache.Remove(((EventSample) e).SampleCache);
                            else
                                AudioEngine.SampleCache.Add(((EventSample) e).SampleCache);
                            break;
                    }
                }
                // The Passing layer's items are already in place from Add, so the first flip
                // leaves them alone and only later flips swap them against the Failing layer.
                if (!firstRun)
                    foreach (Event e in storyLayerSets[(int) StoryLayer.Passing])
                    {
                        switch (e.Type)
                        {
                            case EventTypes.Sprite:
                                if (Player.Passing)
                                    spriteManager.Add(e.Sprite);
                                else
                                    spriteManager.Remove(e.Sprite);
                                break;
                            case EventTypes.Sample:
                                if (Player.Passing)
                                    AudioEngine.SampleCache.Add(((EventSample) e).SampleCache);
                                else
                                    AudioEngine.SampleCache.Remove(((EventSample) e).SampleCache);
                                break;
                        }
                    }

                firstRun = false;
            }


            BreakMode = newBreakMode;
            if (!newBreakMode)
                BreakCurrent = null;

            // Blackness moves by 0.04 per frame; starting from 0 it needs seven frames to pass
            // 0.25 (0.28). The alpha test on breakTop fires the bar fade once: once the fade
            // starts the alpha is no longer 255, so no second fade is queued.
            if (!newBreakMode && (spriteManager.Blackness < 0.25f || breakTop.CurrentColour.A == 255))
            {
                spriteManager.Blackness += 0.04f;

                if (GameBase.GameState == GameStates.Play && breakTop.CurrentColour.A == 255)
                {
                    // Each fade runs from one millisecond before the game clock to 200 ms after
                    // it; breakBottom gets the same fade as breakTop but its alpha is never
                    // checked.
                    breakTop.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, GameBase.Time - 1,
                                                                    GameBase.Time + 200));
                    breakBottom.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, GameBase.Time - 1,
                                                                       GameBase.Time + 200));
                }
            }
            else if (newBreakMode && (spriteManager.Blackness > 0 || breakTop.CurrentColour.A == 0))
            {
                // In a break the darkness is lowered again, and the bars fade in once while
                // breakTop is still fully transparent.
                spriteManager.Blackness -= 0.04f;

                if (GameBase.GameState == GameStates.Play && breakTop.CurrentColour.A == 0)
                {
                    breakTop.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time - 1,
                                                                    GameBase.Time + 200));
                    breakBottom.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time - 1,
                                                                       GameBase.Time + 200));
                }
            }

            // Stays false when there are no videos, since only the loop sets it.
            VideoPlaying = false;
            foreach (pVideo p in videoSprites)
            {
                // Negative audio time is the lead-in, so videos count as playing then too.
                if (AudioEngine.AudioState == AudioEngine.AudioStates.Playing || AudioEngine.Time < 0)
                {
                    VideoPlaying = true;
                    // A video starts once when audio reaches its start time; Triggered keeps it
                    // from starting again.
                    if (!p.Triggered && AudioEngine.Time >= p.StartTime)
                    {
                        try
                        {
                            p.Start();
                            p.SeekToCurrent();
                        }
                        catch
                        {
                            // On a start failure the video is marked triggered so it is not tried
                            // again, removed from drawing, and a notice fades out over six
                            // seconds.
                            p.Triggered = true;
                            spriteManager.Remove(p);
                            pSprite ps = new pSprite(GameBase.SmallFont,
                                                     @"Video playback failed - codec not available!", FieldTypes.Window,
                                                     OriginTypes.Centre, ClockTypes.Game,
                                                     new Vector2(320, 460), 1, false,
                                                     Color.White);
                            ps.FadeOutFromOne(6000);
                            GameBase.spriteManager.Add(ps);
                        }
                    }
                }
                else
                {
                    if (p.Triggered)
                        p.Pause();
                }

                // Resyncs a running video when its offset is over a second, or its last sample is
                // more than 500 ms from the expected time; with audio at 10000, StartTimeOffset
                // 2000 and lastSample 7400, the gap is 600, so it seeks.
                if (p.Triggered &&
                    (Math.Abs(p.video.offset) > 1000 ||
                     (p.video.offset != -1 &&
                      Math.Abs(p.video.lastSample - (AudioEngine.Time - p.StartTimeOffset)) > 500)))
                    p.SeekToCurrent();
            }
        }

        /// <summary>
        /// Orders both lists by StartTime through delegates, separate from the default comparer
        /// Add(Event) uses for breaks.
        /// </summary>
        public void Sort()
        {
            events.Sort(
                delegate(Event a, Event b) { return a.StartTime.CompareTo(b.StartTime); });

            eventBreaks.Sort(delegate(EventBreak a, EventBreak b) { return a.StartTime.CompareTo(b.StartTime); });
        }

        /// <summary>
        /// Returns 0.5 plus 0.1 per layer value plus the shared counter; for a layer whose value is
        /// 1, on the third call since reset, that is 0.5 + 0.1 + 0.0003 = 0.6003. After 1000 calls
        /// the counter adds 0.1 and reaches the next layer's base.
        /// </summary>
        public static float GetIncreasingDrawDepth(StoryLayer layer)
        {
            spriteDrawDepth += 0.0001f;
            return 0.5f + (int) layer*0.1f + spriteDrawDepth;
        }
    }
}
