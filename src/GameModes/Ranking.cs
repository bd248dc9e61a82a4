/*
 * Shows the results screen after a play or a watched replay, and lets the player save a new local
 * high score, rate the beatmap and retry, watch the replay or go back. Initialize builds every
 * sprite with timed transformations measured from startTime, loads the score and its HP graph, and
 * asks a rating service whether this beatmap can be rated. Update then rolls the eight score
 * digits into place, reveals the HP graph line by line, opens the name-entry popup for a high
 * score and highlights the rating stars under the cursor. Clicks and keys all go through Progress,
 * which moves in order through skipping the intro animation, saving the name, rating the beatmap
 * and leaving. Dispose unhooks the global input events and removes the sprites this screen put
 * into the shared GameBase sprite manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.Configuration;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Scoring;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Managers;
using osu.Online;

namespace osu.GameModes
{
    /// <summary>
    /// Game component for the results screen; its Initialize reads and then clears the replay flags
    /// on GameBase, so it must run before anything else starts a new play.
    /// </summary>
    class Ranking : DrawableGameComponent
    {
        /// <summary>
        /// Resource-backed content manager for the screen's own textures; Dispose unloads it.
        /// </summary>
        private readonly ContentManager content;
        /// <summary>
        /// Set only when the rating service answers "ok"; it decides whether Progress opens the
        /// rating popup.
        /// </summary>
        private bool acceptRating;
        /// <summary>
        /// The three button sprites; b_retry stays null in replay mode, which GameBase_OnClick
        /// checks for.
        /// </summary>
        private pSprite b_back;
        /// <summary>
        /// Background of the rating popup; null until PopupRating runs, so click handling tests it
        /// for null.
        /// </summary>
        private pSprite b_rating;
        private pSprite b_replay;

        private pSprite b_retry;
        /// <summary>
        /// Segments actually drawn this frame, rebuilt by Update from graphLine while the graph is
        /// still growing.
        /// </summary>
        private List<Line> drawList;
        /// <summary>
        /// Cleared once every graph segment has been added to drawList, after which drawList is no
        /// longer rebuilt.
        /// </summary>
        private bool drawingGraph = true;
        /// <summary>
        /// Set by the first Progress call that skips the intro, so later calls move on to the next
        /// step instead.
        /// </summary>
        private bool forceDisplay;
        /// <summary>
        /// True while the rating popup with its stars is open.
        /// </summary>
        private bool gettingRating;
        /// <summary>
        /// Sum of all segment lengths in graphLine, used as the full budget for the reveal
        /// animation.
        /// </summary>
        private double graphLength;
        /// <summary>
        /// Complete HP graph in screen coordinates, one segment per pair of neighbouring samples.
        /// </summary>
        private List<Line> graphLine;
        /// <summary>
        /// Place returned by ScoreManager.NewScore; -1 means the score is not a new local high
        /// score.
        /// </summary>
        private int highScorePosition;
        /// <summary>
        /// Guards against starting a replay before the high score has been saved.
        /// </summary>
        private bool isHighScore;
        private bool LoadingReplay;
        private Random Randomizer;
        /// <summary>
        /// The three flags below form two small state machines: recording/recorded for name entry
        /// and gettingRating/rated for the rating popup.
        /// </summary>
        private bool rated;
        private bool recorded;
        private bool recording;
        /// <summary>
        /// Text sprite the player types the name into; created by PopupRecord and read by
        /// WriteScore.
        /// </summary>
        private pSprite recordingEntry;
        /// <summary>
        /// Game time at which the latest popup opened; both popups time their fades from it.
        /// </summary>
        private int recordingStartTime;
        /// <summary>
        /// Copied from GameBase.ReplayMode in Initialize before that global flag is reset.
        /// </summary>
        private bool ReplayMode;

        /// <summary>
        /// Two copies of the rolling score text, black and offset by 2 px under the white one,
        /// giving a shadow.
        /// </summary>
        private pSprite s_score1;
        private pSprite s_score2;
        /// <summary>
        /// Full-window white flash added to the shared GameBase sprite manager, so it is removed
        /// there by hand.
        /// </summary>
        private pSprite s_white;
        private Score score;

        /// <summary>
        /// Owns every sprite of this screen except s_white and the "ranking"-tagged perfect badge.
        /// </summary>
        private SpriteManager spriteManager;
        /// <summary>
        /// Game time the intro timeline counts from; Initialize puts it 300 ms ahead, and Progress
        /// can move it back to skip the animation.
        /// </summary>
        private int startTime;
        /// <summary>
        /// The ten rating stars, filled by PopupRating; Update reads them only while gettingRating
        /// is true.
        /// </summary>
        private pSprite[] star = new pSprite[10];
        /// <summary>
        /// The total score padded to eight digits, which Update reveals one digit at a time.
        /// </summary>
        private string stringTotalScore;

        internal Ranking(Game game)
            : base(game)
        {
            // Textures loaded through content come from the embedded resource table rather than
            // the skin.
            content = new ResourceContentManager(GameBase.Instance.Services, Resource1.ResourceManager);
        }

        /// <summary>
        /// Saves the score, taking the typed name only if the entry is not empty; otherwise the
        /// name chosen in Initialize stays.
        /// </summary>
        void WriteScore()
        {
            if (recordingEntry.Text.Length > 0)
                score.playerName = recordingEntry.Text;

            // Second call with false, unlike the probe in Initialize that passes true to get the
            // high score position.
            ScoreManager.NewScore(score, false);
        }


        /// <summary>
        /// Handles keyboard input: Escape always leaves to song select, typing goes into the name
        /// entry while recording, and otherwise Space or Enter advance the screen.
        /// </summary>
        void GameBase_OnKeyPressed(object sender, Keys k)
        {
            if (k == Keys.Escape)
                GameBase.Instance.ChangeMode(GameStates.SelectPlay);

            // Only keys whose enum name is one character are typed, which covers letter keys;
            // digit keys are named D0 to D9 and are ignored.
            if (recording)
            {
                if (k == Keys.Back && recordingEntry.Text.Length > 0)
                    recordingEntry.Text = recordingEntry.Text.Remove(recordingEntry.Text.Length - 1);
                else if (k == Keys.Enter)
                    CloseRecord();
                else if (k.ToString().Length <= 1)
                    if (GameBase.keyboard.IsKeyDown(Keys.LeftShift) || GameBase.keyboard.IsKeyDown(Keys.RightShift))
                        recordingEntry.Text += k.ToString();
                    else
                        recordingEntry.Text += k.ToString().ToLower();
            }
            else
                if (k == Keys.Space || k == Keys.Enter)
                    Progress(false);
        }


        /// <summary>
        /// Global event handlers must be unhooked here or the disposed screen would keep receiving
        /// clicks and keys.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            GameBase.OnKeyPressed -= GameBase_OnKeyPressed;
            GameBase.OnClick -= GameBase_OnClick;

            content.Unload();

            // Both the flash and the "ranking"-tagged perfect badge live in the shared manager and
            // would outlive this screen if not removed.
            if (GameBase.spriteManager != null)
            {
                if (GameBase.spriteManager.spriteList.Contains(s_white))
                    GameBase.spriteManager.Remove(s_white);

                GameBase.spriteManager.RemoveTagged("ranking");

                spriteManager.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs every frame: animates the score digits, grows the HP graph, opens the name popup
        /// when due and tracks star hovering.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Negative for the first 300 ms, since startTime lies ahead of the time Initialize
            // ran.
            int sinceStart = GameBase.Time - startTime;

            // One digit settles every 500 ms, so all eight are fixed at 4000 ms; at 1700 ms
            // numberPosition is 3 and the first three digits are real.
            int numberPosition = sinceStart / 500;

            string totalScore = "";
            // Digits not yet reached show a fresh random digit each frame, which makes them
            // flicker like a rolling counter.
            for (int i = 0; i < 8; i++)
                if (i >= numberPosition)
                    totalScore += Randomizer.Next(0, 9).ToString()[0];
                else
                    totalScore += stringTotalScore[i];

            s_score1.Text = totalScore;
            s_score2.Text = totalScore;

            if (graphLine.Count > 0)
            {
                // Rebuilds the visible part of the graph until 4000 ms have passed and the last
                // segment has been reached.
                if (sinceStart <= 4000 || drawingGraph)
                {
                    drawList.Clear();

                    // The length budget grows with sinceStart/4000: at 2000 ms it is half of
                    // graphLength; after 4000 ms the factor passes 1 and every segment fits.
                    double transformInLength = graphLength * Math.Min(4000f, sinceStart / 4000f);

                    int i = 0;
                    // Adds whole segments while the budget covers them, subtracting each length;
                    // the first segment that does not fit is cut to the remaining length along its
                    // direction and ends the loop.
                    do
                    {
                        if (graphLine[i].rho < transformInLength)
                        {
                            drawList.Add(graphLine[i]);

                            transformInLength -= graphLine[i++].rho;
                        }
                        else
                        {
                            drawList.Add(new Line(graphLine[i].p1,
                                                  graphLine[i].p1 +
                                                  Vector2.Normalize(graphLine[i].p2 - graphLine[i].p1) *
                                                  (float)transformInLength, 0, graphLine[i].color));
                            break;
                        }
                    } while (i != graphLine.Count);

                    // Reaching the end means every segment fitted whole, so the graph is complete
                    // and stops being rebuilt.
                    if (i == graphLine.Count)
                        drawingGraph = false;
                }
            }

            // The name popup opens by itself once the 4000 ms intro ends, but only for a new high
            // score in normal play and only once.
            if (sinceStart > 4000 && !recording && !recorded && isHighScore && !ReplayMode)
                PopupRecord();

            if (gettingRating)
            {
                // Picks the highest-indexed hovered star; if none is hovered it stays -1 and all
                // stars go black.
                int selection = -1;

                for (int i = 0; i < 10; i++)
                    if (star[i].Hovering)
                        selection = i;

                // Stars up to and including the hovered one turn white, so hovering the fourth
                // star lights stars one to four.
                for (int i = 0; i < 10; i++)
                    star[i].FadeColour(i <= selection ? Color.White : Color.Black, 100);
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the local sprites, then the visible graph segments on top.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            spriteManager.Draw();

            GameBase.lineManager.Draw(drawList, 2, Color.Green, 0, "Standard", true);
        }
        /// <summary>
        /// Builds the whole results screen: picks the score, starts the rating check, lays out all
        /// sprites on a shared timeline and converts the HP graph.
        /// </summary>
        public override void Initialize()
        {
            ReplayMode = GameBase.ReplayMode;

            // A streamed replay takes the live score and names it after the watched player; a
            // stored replay brings its own score.
            if (ReplayMode)
            {
                if (GameBase.ReplayStreaming)
                {
                    score = Player.currentScore;
                    score.playerName = ChatEngine.watchTarget;
                }
                else
                    score = GameBase.ReplayScore;
            }
            else
            {
                // In normal play the score is named after the configured user, and the rating
                // check runs only if that name is not empty.
                score = Player.currentScore;
                score.playerName = ConfigManager.sUsername;

                if (ConfigManager.sUsername != "")
                {
                    // Asks the rating service whether this user may rate the current beatmap,
                    // identified by its checksum; the answer arrives in checkRatingAvailable.
                    string url = "http://rating.example/rating/ingame-rate.php?u=" + HttpUtility.UrlEncode(ConfigManager.sUsername) + "&p=" + HttpUtility.UrlEncode(ConfigManager.sPassword) + "&c=" + BeatmapManager.Current.BeatmapChecksum;
                    StringNetRequest w = new StringNetRequest(url);
                    w.onFinish += checkRatingAvailable;
                    NetManager.AddRequest(w);
                }
            }

            // The global replay flags are cleared here so a later retry starts a normal play; the
            // local ReplayMode keeps the value.
            GameBase.ReplayMode = false;
            GameBase.ReplayStreaming = false;
            GameBase.ReplayStreamingStart = 0;

            Randomizer = new Random();

            // All timed transformations below are offsets from this moment, 300 ms in the future.
            startTime = GameBase.Time + 300;

            GameBase.OnKeyPressed += GameBase_OnKeyPressed;
            GameBase.OnClick += GameBase_OnClick;

            spriteManager = new SpriteManager();

            pSprite tempPie = new pSprite(
                SkinManager.Load("playfield"),
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    Vector2.Zero,
                0.0f, true, new Color(146, 148, 214));
            spriteManager.Add(tempPie);

            tempPie = new pSprite(content.Load<Texture2D>("ranking-title"),
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(360F, 0F),
                0.8f, true, Color.White);
            spriteManager.Add(tempPie);

            tempPie = new pSprite(SkinManager.Load("ranking-graph"),
                    FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                        new Vector2(80F, 360F),
                    0.8f, true, Color.White);
            spriteManager.Add(tempPie);

            tempPie = new pSprite(SkinManager.Load(@"ranking-panel"),
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(0F, 46F),
                0.2f, true, Color.White);
            spriteManager.Add(tempPie);

            // The true argument asks only for the place this score would get; saving happens later
            // in WriteScore.
            highScorePosition = ScoreManager.NewScore(score, true);
            isHighScore = highScorePosition > -1;

            // Pads to eight digits so Update can index positions 0 to 7; a total of 12345 becomes
            // 00012345.
            stringTotalScore = String.Format("{0:00000000}", score.totalScore);
            s_score1 = new pSprite(GameBase.HitCircleFont, "",
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(50, 64),
                0.8f, true, Color.Black);
            s_score1.CurrentScale = 1.6F;
            spriteManager.Add(s_score1);

            s_score2 = new pSprite(GameBase.HitCircleFont, "",
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(52f, 66f),
                0.7f, true, Color.White);
            s_score2.CurrentScale = 1.6F;
            spriteManager.Add(s_score2);

            // These constants serve as both x and y coordinates in the layout below: countHit300
            // and countGeki are icon columns, countHit300x and countGekix number columns, and
            // several also give row heights.
            int countHit300x = 80;
            int countHit300 = 40;
            int countGekix = 280;
            int countGeki = 240;
            int countHit100x = 160;
            int countHit100 = 220;
            int countKatux = 280;
            int countKatu = 320;
            int centerstacka = -25;
            // Two staggered clocks: icons start at 1000 ms and numbers at 1300 ms, and each sprite
            // pushes its clock on by transformSpeed so they appear one after another.
            int timeRank300 = 1000;
            int timeRank100 = 1300;

            // Number sprites slide in from 40 px to the left of their final place.
            Vector2 transformHit = new Vector2(40, 0);

            int transformSpeed = 400;

            {
                // Judgement icons shrink from full to half size while fading in.
                pSprite s_300 = new pSprite(SkinManager.Load("hit300"),
                    FieldTypes.Window, OriginTypes.Centre,
                        ClockTypes.Game, new Vector2(countHit300, 160),
                    0.9f, true, Color.White);
                Transformation tr = new Transformation(TransformationType.Scale, 1F, 0.5F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                tr.Easing = EasingTypes.Out;
                s_300.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                    startTime + timeRank300 + transformSpeed);
                // Advanced after building the fade so the next icon starts 400 ms later; the six
                // icons occupy 1000 to 3400 ms.
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                s_300.Transformations.Add(tr);
                spriteManager.Add(s_300);

                // Counts sit 25 px (centerstacka) above their row height, so this first row is at
                // y 135.
                pSprite s_300x = new pSprite(GameBase.HitCircleFont, String.Format("{0}x", score.count300),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countHit300x, countHit100x + centerstacka),
                    0.8f, true, Color.White);
                s_300x.CurrentScale = 1.4F;

                // Moves the number from its offset position to its final position with ease-in
                // while it fades in.
                tr = new Transformation(s_300x.CurrentPosition - transformHit, s_300x.CurrentPosition, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_300x.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                // The six counts occupy 1300 to 3700 ms on this clock.
                timeRank100 += transformSpeed;
                tr.Easing = EasingTypes.In;
                s_300x.Transformations.Add(tr);
                spriteManager.Add(s_300x);


                pSprite s_100 = new pSprite(SkinManager.Load("hit100"),
                    FieldTypes.Window, OriginTypes.Centre,
                        ClockTypes.Game, new Vector2(countHit300, countHit100),
                    0.9f, true, Color.White);
                tr = new Transformation(TransformationType.Scale, 1F, 0.5F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                tr.Easing = EasingTypes.Out;
                s_100.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                    startTime + timeRank300 + transformSpeed);
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                s_100.Transformations.Add(tr);
                spriteManager.Add(s_100);

                pSprite s_100x = new pSprite(GameBase.HitCircleFont, String.Format("{0}x", score.count100),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countHit300x, countHit100 + centerstacka),
                    0.8f, true, Color.White);
                s_100x.CurrentScale = 1.4F;

                tr = new Transformation(s_100x.CurrentPosition - transformHit, s_100x.CurrentPosition, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_100x.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                timeRank100 += transformSpeed;
                tr.Easing = EasingTypes.In;
                s_100x.Transformations.Add(tr);
                spriteManager.Add(s_100x);


                pSprite s_50 = new pSprite(SkinManager.Load("hit50"),
                    FieldTypes.Window, OriginTypes.Centre,
                        ClockTypes.Game, new Vector2(countHit300, 280),
                    0.9f, true, Color.White);
                tr = new Transformation(TransformationType.Scale, 1F, 0.5F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                tr.Easing = EasingTypes.Out;
                s_50.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                    startTime + timeRank300 + transformSpeed);
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                s_50.Transformations.Add(tr);
                spriteManager.Add(s_50);

                pSprite s_50x = new pSprite(GameBase.HitCircleFont, String.Format("{0}x", score.count50),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countHit300x, countKatux + centerstacka),
                    0.8f, true, Color.White);
                s_50x.CurrentScale = 1.4F;

                tr = new Transformation(s_50x.CurrentPosition - transformHit, s_50x.CurrentPosition, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_50x.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                timeRank100 += transformSpeed;
                tr.Easing = EasingTypes.In;
                s_50x.Transformations.Add(tr);
                spriteManager.Add(s_50x);


                pSprite s_300g = new pSprite(SkinManager.Load("hit300g"),
                    FieldTypes.Window, OriginTypes.Centre,
                        ClockTypes.Game, new Vector2(countGeki, 160),
                    0.9f, true, Color.White);
                tr = new Transformation(TransformationType.Scale, 1F, 0.5F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                tr.Easing = EasingTypes.Out;
                s_300g.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                    startTime + timeRank300 + transformSpeed);
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                s_300g.Transformations.Add(tr);
                spriteManager.Add(s_300g);

                pSprite s_300gx = new pSprite(GameBase.HitCircleFont, String.Format("{0}x", score.countGeki),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countGekix, countHit100x + centerstacka),
                    0.8f, true, Color.White);
                s_300gx.CurrentScale = 1.4F;

                tr = new Transformation(s_300gx.CurrentPosition - transformHit, s_300gx.CurrentPosition, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_300gx.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                timeRank100 += transformSpeed;
                tr.Easing = EasingTypes.In;
                s_300gx.Transformations.Add(tr);
                spriteManager.Add(s_300gx);


                pSprite s_100k = new pSprite(SkinManager.Load("hit100k"),
                    FieldTypes.Window, OriginTypes.Centre,
                        ClockTypes.Game, new Vector2(countGeki, 220),
                    0.9f, true, Color.White);
                tr = new Transformation(TransformationType.Scale, 1F, 0.5F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                tr.Easing = EasingTypes.Out;
                s_100k.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                    startTime + timeRank300 + transformSpeed);
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                s_100k.Transformations.Add(tr);
                spriteManager.Add(s_100k);

                pSprite s_100kx = new pSprite(GameBase.HitCircleFont, String.Format("{0}x", score.countKatu),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countGekix, countHit100 + centerstacka),
                    0.8f, true, Color.White);
                s_100kx.CurrentScale = 1.4F;

                tr = new Transformation(s_100kx.CurrentPosition - transformHit, s_100kx.CurrentPosition, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_100kx.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                timeRank100 += transformSpeed;
                tr.Easing = EasingTypes.In;
                s_100kx.Transformations.Add(tr);
                spriteManager.Add(s_100kx);


                pSprite s_0 = new pSprite(SkinManager.Load("hit0"), FieldTypes.Window, OriginTypes.Centre,
                    ClockTypes.Game, new Vector2(countGeki, 280),
                    0.9f, true, Color.White);
                tr = new Transformation(TransformationType.Scale, 1F, 0.5F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                tr.Easing = EasingTypes.Out;
                s_0.Transformations.Add(tr);
                tr = new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                s_0.Transformations.Add(tr);
                spriteManager.Add(s_0);

                pSprite s_0x = new pSprite(GameBase.HitCircleFont, String.Format("{0}x", score.countMiss),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countGekix, countKatux + centerstacka),
                    0.8f, true, Color.White);
                s_0x.CurrentScale = 1.4F;

                tr = new Transformation(s_0x.CurrentPosition - transformHit, s_0x.CurrentPosition, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_0x.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                timeRank100 += transformSpeed;
                tr.Easing = EasingTypes.In;
                s_0x.Transformations.Add(tr);
                spriteManager.Add(s_0x);

                // Labels for max combo and accuracy continue the icon clock: max combo at 3400 ms,
                // accuracy at 3800 ms.
                pSprite i_maxcombo = new pSprite(content.Load<Texture2D>("ranking-maxcombo"),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countHit300 -
                            35, countKatu - 8),
                    0.8f, true, Color.White);
                tr = new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                i_maxcombo.Transformations.Add(tr);
                spriteManager.Add(i_maxcombo);

                // Max combo number shows at 3700 ms, accuracy at 4100 ms.
                pSprite s_maxcombox = new pSprite(GameBase.HitCircleFont, String.Format("{0}x", score.maxCombo),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countHit300x -
                            50, countKatu + 8),
                    0.8f, true, Color.White);
                s_maxcombox.CurrentScale = 1.4f;
                tr =
                    new Transformation(s_maxcombox.CurrentPosition - transformHit,
                                       s_maxcombox.CurrentPosition, startTime + timeRank100,
                                       startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_maxcombox.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                timeRank100 += transformSpeed;
                tr.Easing = EasingTypes.In;
                s_maxcombox.Transformations.Add(tr);
                spriteManager.Add(s_maxcombox);


                pSprite i_acc = new pSprite(content.Load<Texture2D>("ranking-accuracy"),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countGeki -
                            48, countKatu - 8),
                    0.8f, true, Color.White);
                tr = new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300, startTime + timeRank300 + transformSpeed);
                timeRank300 += transformSpeed;
                tr.Easing = EasingTypes.Out;
                i_acc.Transformations.Add(tr);
                spriteManager.Add(i_acc);

                pSprite s_accx = new pSprite(GameBase.HitCircleFont, String.Format("{0:0.00}%", score.accuracy * 100),
                    FieldTypes.Window, OriginTypes.TopLeft,
                        ClockTypes.Game, new Vector2(countGekix -
                            64, countKatu + 8),
                    0.8f, true, Color.White);
                s_accx.CurrentScale = 1.4f;
                tr =
                    new Transformation(s_accx.CurrentPosition - transformHit,
                                       s_accx.CurrentPosition, startTime + timeRank100,
                                       startTime + timeRank100 + transformSpeed);
                tr.Easing = EasingTypes.In;
                s_accx.Transformations.Add(tr);
                tr =
                    new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank100,
                    startTime + timeRank100 + transformSpeed);
                // The number clock is not advanced after accuracy, since nothing later uses it.
                tr.Easing = EasingTypes.In;
                s_accx.Transformations.Add(tr);
                spriteManager.Add(s_accx);


                // The grade appears once all icons are placed, at 4200 ms, shrinking from double
                // size over one second.
                string grade;

                // X and XH use the S and SH textures, drawn twice 40 px apart with slightly
                // different depths.
                if (score.ranking == Rankings.X || score.ranking == Rankings.XH)
                {
                    grade = "ranking-" + (score.ranking == Rankings.X ? "S" : "SH");
                    pSprite b_s = new pSprite(content.Load<Texture2D>(grade),
                        FieldTypes.Window, OriginTypes.Centre,
                            ClockTypes.Game, new Vector2(490, 170),
                        0.9f, true, Color.White);
                    tr = new Transformation(TransformationType.Scale, 2f, 1f, startTime + timeRank300, startTime + timeRank300 + 1000);
                    tr.Easing = EasingTypes.Out;
                    b_s.Transformations.Add(tr);
                    tr =
                        new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                                           startTime + timeRank300 + 1000);
                    tr.Easing = EasingTypes.Out;
                    b_s.Transformations.Add(tr);
                    spriteManager.Add(b_s);

                    pSprite bl_s = new pSprite(content.Load<Texture2D>(grade),
                        FieldTypes.Window, OriginTypes.Centre,
                            ClockTypes.Game, new Vector2(530, 170),
                        0.91f, true, Color.White);
                    tr = new Transformation(TransformationType.Scale, 2f, 1f, startTime + timeRank300, startTime + timeRank300 + 1000);
                    tr.Easing = EasingTypes.Out;
                    bl_s.Transformations.Add(tr);
                    tr =
                        new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                                           startTime + timeRank300 + 1000);
                    tr.Easing = EasingTypes.Out;
                    bl_s.Transformations.Add(tr);
                    spriteManager.Add(bl_s);
                }
                else
                {
                    // Every other grade loads a texture named after the enum value, such as
                    // "ranking-A".
                    pSprite b_s = new pSprite(content.Load<Texture2D>("ranking-" + score.ranking),
                        FieldTypes.Window, OriginTypes.Centre,
                            ClockTypes.Game, new Vector2(530, 170),
                        0.9f, true, Color.White);
                    tr = new Transformation(TransformationType.Scale, 2f, 1f, startTime + timeRank300, startTime + timeRank300 + 1000);
                    tr.Easing = EasingTypes.Out;
                    b_s.Transformations.Add(tr);
                    tr =
                        new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300,
                                           startTime + timeRank300 + 1000);
                    tr.Easing = EasingTypes.Out;
                    b_s.Transformations.Add(tr);
                    spriteManager.Add(b_s);
                }

                // The perfect badge goes into the shared manager tagged "ranking", so Progress and
                // Dispose find it by that tag.
                if (score.perfect)
                {
                    pSprite s_perfect = new pSprite(content.Load<Texture2D>("ranking-perfect"),
                        FieldTypes.Window, OriginTypes.Centre,
                            ClockTypes.Game, new Vector2(200.0F, 430.0F),
                        0.9f, true, Color.White, "ranking");
                    tr = new Transformation(TransformationType.Scale, 1.1f, 1f, startTime + timeRank300, startTime + timeRank300 + 600);
                    tr.Easing = EasingTypes.Out;
                    s_perfect.Transformations.Add(tr);
                    tr = new Transformation(TransformationType.Fade, 0F, 1F, startTime + timeRank300, startTime + timeRank300 + 600);
                    tr.Easing = EasingTypes.Out;
                    s_perfect.Transformations.Add(tr);
                    GameBase.spriteManager.Add(s_perfect);
                }

                // A full-window white sprite, scaled to the window size, fades from opaque to
                // clear from 5200 to 6600 ms after startTime.
                s_white = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1, false, Color.White);
                s_white.UseVectorScale = true;
                s_white.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight);
                tr = new Transformation(TransformationType.Fade, 1, 0, startTime + timeRank300 + 1000, startTime + timeRank300 + 2400);
                s_white.Transformations.Add(tr);

                GameBase.spriteManager.Add(s_white);
            }

            tempPie = new pSprite(SkinManager.Load(@"menu-button-background"),
                FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game,
                    new Vector2(-150.0F, -1),
                0.4f, true, Color.Black);
            tempPie.CurrentScale = 2.0F;
            spriteManager.Add(tempPie);

            string title;
            // Beatmaps without an artist are titled by their audio file name without extension.
            if (BeatmapManager.Current.Artist.Length == 0)
                title = Path.GetFileNameWithoutExtension(BeatmapManager.Current.AudioFilename);
            else
                title = BeatmapManager.Current.DisplayTitle;

            tempPie = new pSprite(GameBase.JapaneseFont, title,
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(10, 2),
                0.79f, true, Color.White);
            tempPie.CurrentScale = 1.4f;
            spriteManager.Add(tempPie);

            tempPie = new pSprite(GameBase.NormalFont, "Beatmap by " + BeatmapManager.Current.Creator,
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(10, 22),
                0.79f, true, Color.White);
            tempPie.CurrentScale = 1.0f;
            spriteManager.Add(tempPie);

            // The date is printed as two-digit year, month and day with a 12-hour clock, formatted
            // by GameBase.nfi.
            tempPie = new pSprite(GameBase.NormalFont, "Played by " + score.playerName + " on " + score.date.ToString("yy/MM/dd hh:mm:ss", GameBase.nfi),
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(10, 35),
                0.79f, true, Color.White);
            tempPie.CurrentScale = 1.0f;
            spriteManager.Add(tempPie);

            // Retry is offered only after a real play, never while watching a replay.
            if (!ReplayMode)
            {
                b_retry =
                    new pSprite(SkinManager.Load("ranking-retry"),
                                FieldTypes.Window, OriginTypes.Centre,
                                ClockTypes.Game, new Vector2(520f, 320f),
                                0.94f, true,
                                new Color(Color.LightGoldenrodYellow.R,
                                          Color.LightGoldenrodYellow.G,
                                          Color.LightGoldenrodYellow.B,
                                          (byte)(0.7F * 255.0F)));
                b_retry.OnClick += retry_OnClick;
                b_retry.IsClickable = true;
                b_retry.HoverEffect = new Transformation(TransformationType.Fade, 0.7F, 1F, 0, 200);
                spriteManager.Add(b_retry);
            }

            b_replay =
                new pSprite(SkinManager.Load("ranking-replay"),
                            FieldTypes.Window, OriginTypes.Centre,
                            ClockTypes.Game, new Vector2(520f, 380f),
                            0.94f, true,
                            new Color(Color.LightGoldenrodYellow.R,
                                      Color.LightGoldenrodYellow.G,
                                      Color.LightGoldenrodYellow.B,
                                      (byte)(0.7F * 255.0F)));
            b_replay.OnClick += replay_OnClick;
            b_replay.IsClickable = true;
            b_replay.HoverEffect = new Transformation(TransformationType.Fade, 0.7F, 1F, 0, 200);
            spriteManager.Add(b_replay);

            b_back =
                new pSprite(SkinManager.Load("ranking-back"),
                            FieldTypes.Window, OriginTypes.Centre,
                                ClockTypes.Game, new Vector2(520f, 440f),
                            0.94f, true,
                            new Color(Color.LightGoldenrodYellow.R,
                                      Color.LightGoldenrodYellow.G,
                                      Color.LightGoldenrodYellow.B,
                                      (byte)(0.7F * 255.0F)));
            b_back.OnClick += return_OnClick;
            b_back.IsClickable = true;
            b_back.HoverEffect = new Transformation(TransformationType.Fade, 0.7F, 1F, 0, 200);
            spriteManager.Add(b_back);

            // MODS
            if (ModManager.CheckActive(score.enabledMods, Mods.NoFail))
            {
                tempPie = new pSprite(content.Load<Texture2D>("selection-mod-nofail"),
                                      FieldTypes.Window, OriginTypes.Centre,
                                      ClockTypes.Game, new Vector2(450f, 260f),
                                      0.94f, true, Color.White);
                spriteManager.Add(tempPie);
            }
            if (ModManager.CheckActive(score.enabledMods, Mods.EasyMode))
            {
                tempPie = new pSprite(content.Load<Texture2D>("selection-mod-easy"),
                                      FieldTypes.Window, OriginTypes.Centre,
                                      ClockTypes.Game, new Vector2(520f, 260f),
                                      0.94f, true, Color.White);
                spriteManager.Add(tempPie);
            }
            if (ModManager.CheckActive(score.enabledMods, Mods.Hidden))
            {
                tempPie = new pSprite(content.Load<Texture2D>("selection-mod-hidden"),
                                      FieldTypes.Window, OriginTypes.Centre,
                                      ClockTypes.Game, new Vector2(590f, 260f),
                                      0.94f, true, Color.White);
                spriteManager.Add(tempPie);
            }
            if (ModManager.CheckActive(score.enabledMods, Mods.HardRock))
            {
                tempPie = new pSprite(content.Load<Texture2D>("selection-mod-hardrock"),
                                      FieldTypes.Window, OriginTypes.Centre,
                                      ClockTypes.Game, new Vector2(450f, 190f),
                                      0.94f, true, Color.White);
                spriteManager.Add(tempPie);
            }
            if (ModManager.CheckActive(score.enabledMods, Mods.DoubleTime))
            {
                tempPie = new pSprite(content.Load<Texture2D>("selection-mod-doubletime"),
                                      FieldTypes.Window, OriginTypes.Centre,
                                      ClockTypes.Game, new Vector2(520f, 190f),
                                      0.94f, true, Color.White);
                spriteManager.Add(tempPie);
            }
            graphLine = new List<Line>();
            // Converts HP samples into screen lines: x is stretched to 186 px starting at 94, and
            // y maps 1.0 to 373 and 0.0 to 459, all scaled by WindowRatio.
            if (score.hpGraph != null && score.hpGraph.Count > 0)
            {
                float minX = score.hpGraph[0].X;
                float maxX = score.hpGraph[score.hpGraph.Count - 1].X;
                // Pixels per unit of x; a graph from 0 to 93000 gives 0.002, so a sample at 46500
                // lands at 93 + 94 = 187 before scaling.
                float rangeX = 186F / (maxX - minX);
                const int offsetY = 86;
                const int offsetX = 94;
                const int startY = 373;

                Vector2[] hp = score.hpGraph.ToArray();
                for (int i = 0; i < hp.Length; i++)
                {
                    hp[i].X = GameBase.WindowRatio * (((hp[i].X - minX) * rangeX) + offsetX);

                    // Read before y is overwritten, because the colour depends on the raw HP
                    // value.
                    bool aboveHalf = hp[i].Y > 0.5;

                    // Inverted so higher HP is drawn higher; a value of 0.75 gives 0.25 * 86 + 373
                    // = 394.5.
                    hp[i].Y = (GameBase.WindowRatio * (((1.0f - hp[i].Y) * offsetY) + startY));

                    // Each segment joins the previous sample to this one and is coloured by this
                    // sample: yellow-green above half HP, red otherwise.
                    if (i > 0)
                    {
                        Line line = new Line(hp[i - 1], hp[i], 1f,
                                             aboveHalf ? Color.YellowGreen : Color.Red);
                        graphLine.Add(line);
                        graphLength += line.rho;
                    }
                }
            }
            Console.WriteLine("graph length is " + graphLength);

            drawList = new List<Line>();

            base.Initialize();

            GameBase.LoadComplete();

            // A replay skips the intro at once, because Progress called this early collapses every
            // transformation.
            if (ReplayMode)
                Progress(false);
        }

        /// <summary>
        /// Reply of the rating check; a failed request leaves acceptRating false, so no rating
        /// popup is offered.
        /// </summary>
        private void checkRatingAvailable(string _result, Exception e)
        {
            if (e != null)
                return;

            acceptRating = _result == "ok";
        }

        /// <summary>
        /// A replay cannot start while one is loading or while a new high score still waits to be
        /// saved.
        /// </summary>
        private void replay_OnClick(object sender, EventArgs e)
        {
            if (LoadingReplay)
                return;

            if (!ReplayMode && isHighScore && !recorded)
                return;

            LoadReplay();
        }

        /// <summary>
        /// Restarts the same beatmap in normal play; ignored while a replay download is pending.
        /// </summary>
        private void retry_OnClick(object sender, EventArgs e)
        {
            if (LoadingReplay)
                return;

            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            GameBase.Instance.ChangeMode(GameStates.Play);
        }

        /// <summary>
        /// Online scores download the replay and continue in score_GotReplayData; local scores load
        /// from storage if empty and switch to Play right away.
        /// </summary>
        private void LoadReplay()
        {
            if (score.isOnline)
            {
                LoadingReplay = true;
                score.GetReplayData();
                score.GotReplayData += score_GotReplayData;
            }
            else
            {
                if (score.replay.Count == 0)
                    score.LoadReplay();

                AudioEngine.PlaySample(AudioEngine.s_MenuHit);

                // Clears any watch target so the replay is not treated as spectating.
                ChatEngine.SetWatchingRaw(String.Empty);

                // These globals are what the next Play mode reads to run as a replay of this
                // score.
                GameBase.ReplayMode = true;
                GameBase.ReplayScore = score;
                GameBase.Instance.ChangeMode(GameStates.Play);
            }
        }

        /// <summary>
        /// Completes an online replay load; LoadingReplay is cleared even on failure so the buttons
        /// work again.
        /// </summary>
        private void score_GotReplayData(object sender)
        {
            LoadingReplay = false;
            if (score.replay != null)
            {
                ChatEngine.SetWatchingRaw(String.Empty);

                AudioEngine.PlaySample(AudioEngine.s_MenuHit);
                GameBase.ReplayMode = true;
                GameBase.ReplayScore = score;
                GameBase.Instance.ChangeMode(GameStates.Play);
            }
            else
                Console.WriteLine("error");
        }

        /// <summary>
        /// The back button is the one path that always allows leaving, after any pending popup
        /// steps.
        /// </summary>
        private void return_OnClick(object sender, EventArgs e)
        {
            Progress(true);
        }

        /// <summary>
        /// Clicks on the screen advance it, but not clicks on buttons (they have their own
        /// handlers), during a fade, on the rating popup, or while the name entry is empty.
        /// </summary>
        private void GameBase_OnClick(object sender, EventArgs e)
        {
            if (LoadingReplay ||
                ((b_retry != null && b_retry.Hovering) || b_replay.Hovering || b_back.Hovering ||
                (GameBase.FadeState != GameBase.FadeStates.Idle || (recording && recordingEntry.Text.Length == 0)) ||
                (b_rating != null && b_rating.Hovering)))
                return;


            // Outside replays a background click cannot exit, only step through the intro and
            // popups.
            Progress(ReplayMode);
        }

        /// <summary>
        /// Advances the screen one step per call: skip the intro, then handle the high score name,
        /// then the rating, and only then leave if allowExit is true.
        /// </summary>
        private void Progress(bool allowExit)
        {
            // In the first 3000 ms the first call only skips the intro and does nothing else.
            if (GameBase.Time - startTime < 3000 && !forceDisplay)
            {
                forceDisplay = true;

                // Moving startTime back puts sinceStart at 3900: seven digits are fixed at once,
                // the last settles 100 ms later, and the graph finishes growing.
                startTime = GameBase.Time - 3900;

                // Every transformation is squeezed into the millisecond before the new startTime,
                // so all sprites jump to their final state.
                foreach (pSprite s in spriteManager.spriteList)
                    foreach (Transformation t in s.Transformations)
                    {
                        t.Time1 = startTime - 1;
                        t.Time2 = startTime;
                    }

                foreach (pSprite s in GameBase.spriteManager.GetTagged("ranking"))
                    foreach (Transformation t in s.Transformations)
                    {
                        t.Time1 = startTime - 1;
                        t.Time2 = startTime;
                    }

                // The flash is removed rather than squeezed, so it does not cover the screen.
                if (GameBase.spriteManager.spriteList.Contains(s_white))
                    GameBase.spriteManager.Remove(s_white);

                return;
            }

            if (isHighScore && !ReplayMode)
            {
                // The first call shows the name popup; the next one saves the name.
                if (!recording && !recorded)
                {
                    PopupRecord();
                    return;
                }

                if (recording && !recorded)
                {
                    CloseRecord();
                    // Without rating this call stops after saving; with rating it falls through
                    // and opens the rating popup in the same call.
                    if (!acceptRating)
                        return;
                }
            }

            if (acceptRating)
            {
                // Opens the rating popup once; a second call while it is open closes it without a
                // vote, which still counts as rated.
                if (!gettingRating && !rated)
                {
                    PopupRating();
                    return;
                }

                if (gettingRating)
                {
                    CloseRating();
                    return;
                }
            }

            // Reached only when no popup step is pending.
            if (allowExit)
            {
                AudioEngine.PlaySample(AudioEngine.s_MenuBack);
                GameBase.Instance.ChangeMode(GameStates.SelectPlay);
            }
        }

        /// <summary>
        /// Marks rating as finished and fades every "popup" sprite, including any left from name
        /// entry.
        /// </summary>
        private void CloseRating()
        {
            gettingRating = false;
            rated = true;

            spriteManager.GetTagged("popup").ForEach(delegate(pSprite p) { p.FadeOut(300); });
        }

        /// <summary>
        /// Builds the rating popup: a red panel, two lines of text and ten clickable stars, timed
        /// from recordingStartTime.
        /// </summary>
        private void PopupRating()
        {
            gettingRating = true;

            recordingStartTime = GameBase.Time;

            b_rating = new pSprite(content.Load<Texture2D>("menu-button-background"),
                                       FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                       new Vector2(320f, 240f), 0.95f, true,
                                       Color.Crimson, "popup");
            Transformation tr = new Transformation(TransformationType.Scale, 0.5f, 2f, recordingStartTime, recordingStartTime + 300) {Easing = EasingTypes.In};
            b_rating.Transformations.Add(tr);
            // An empty hover effect keeps the panel from reacting to the cursor.
            b_rating.HoverEffect = new Transformation();
            spriteManager.Add(b_rating);

            pSprite label = new pSprite(GameBase.SmallFont, "Please take a second to rate this beatmap!",
                                        FieldTypes.Window, OriginTypes.Centre,
                                        ClockTypes.Game, new Vector2(320f, 200f),
                                        1.0f, true, Color.White, "popup");
            label.CurrentScale = 1.4f;
            tr = new Transformation(TransformationType.Fade, 0.0F, 1.0F, recordingStartTime + 300, recordingStartTime + 400);
            label.Transformations.Add(tr);
            spriteManager.Add(label);

            label = new pSprite(GameBase.SmallFont, "If you do not wish to rate yet, click away from the stars.",
                                FieldTypes.Window, OriginTypes.Centre,
                                ClockTypes.Game, new Vector2(320f, 230f),
                                1.0f, true, Color.White, "popup");
            label.CurrentScale = 1.4f;
            tr = new Transformation(TransformationType.Fade, 0.0F, 1.0F, recordingStartTime + 300, recordingStartTime + 400);
            label.Transformations.Add(tr);
            spriteManager.Add(label);

            for (int i = 0; i < 10; i++)
            {
                star[i] = new pSprite(content.Load<Texture2D>("star"),
                                      FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                      new Vector2(160 + 32 * i, 270), 1.0f, true,
                                      Color.Black, "popup");
                // Stars fade in 10 ms apart, from 400 to 500 ms after the popup opens.
                tr = new Transformation(TransformationType.Fade, 0.0F, 1.0F, recordingStartTime + 400 + (i * 10), recordingStartTime + 410 + (i * 10));
                star[i].Transformations.Add(tr);
                // Star i carries vote value i + 1, so votes run from 1 to 10.
                star[i].TagNumeric = i + 1;
                star[i].IsClickable = true;
                tr = new Transformation(TransformationType.Scale, 1.0F, 1.5F, 0, 300);
                tr.Easing = EasingTypes.In;
                star[i].HoverEffect = tr;
                star[i].OnClick += star_OnClick;
                spriteManager.Add(star[i]);
            }
        }

        /// <summary>
        /// Sends the clicked star's value as the vote for this beatmap and closes the popup without
        /// waiting for the reply.
        /// </summary>
        private void star_OnClick(object sender, EventArgs e)
        {
            string url = "http://rating.example/rating/ingame-rate.php?u=" + HttpUtility.UrlEncode(ConfigManager.sUsername) + "&p=" +
                         HttpUtility.UrlEncode(ConfigManager.sPassword) + "&c=" + BeatmapManager.Current.BeatmapChecksum + "&v=" +
                         ((pSprite)sender).TagNumeric;
            StringNetRequest w = new StringNetRequest(url);
            w.onFinish += submitSuccess;
            NetManager.AddRequest(w);

            CloseRating();
        }

        /// <summary>
        /// The vote reply is ignored except for logging a failed request.
        /// </summary>
        static private void submitSuccess(string _result, Exception e)
        {
            if (e != null)
                Console.WriteLine(e.ToString());
        }

        /// <summary>
        /// Ends name entry, saves the score, and fades the popup; the recorded flag keeps Update
        /// and Progress from opening it again.
        /// </summary>
        private void CloseRecord()
        {
            recording = false;
            recorded = true;

            WriteScore();

            spriteManager.GetTagged("popup").ForEach(delegate(pSprite p) { p.FadeOut(300); });
        }

        /// <summary>
        /// Builds the name entry popup over the screen, prefilled with the configured user name.
        /// </summary>
        private void PopupRecord()
        {
            recording = true;

            recordingStartTime = GameBase.Time;

            pSprite rect = new pSprite(content.Load<Texture2D>("menu-button-background"),
                                       FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                       new Vector2(320f, 240f), 0.95f, true,
                                       Color.Crimson, "popup");
            Transformation tr = new Transformation(TransformationType.Scale, 0.5f, 2f, recordingStartTime, recordingStartTime + 300);
            tr.Easing = EasingTypes.In;
            rect.Transformations.Add(tr);
            spriteManager.Add(rect);

            // Uses the place from the NewScore probe in Initialize.
            pSprite label = new pSprite(GameBase.SmallFont, "You achieved the #" + highScorePosition + " highest local score!",
                                        FieldTypes.Window, OriginTypes.Centre,
                                        ClockTypes.Game, new Vector2(320f, 200f),
                                        1.0f, true, Color.White, "popup");
            label.CurrentScale = 1.4f;
            tr = new Transformation(TransformationType.Fade, 0.0F, 1.0F, recordingStartTime + 300, recordingStartTime + 400);
            label.Transformations.Add(tr);
            spriteManager.Add(label);

            label = new pSprite(GameBase.SmallFont, "Enter your name and hit enter or click here to save.",
                                FieldTypes.Window, OriginTypes.Centre,
                                ClockTypes.Game, new Vector2(320f, 230f),
                                1.0f, true, Color.White, "popup");
            label.CurrentScale = 1.4f;
            tr = new Transformation(TransformationType.Fade, 0.0F, 1.0F, recordingStartTime + 300, recordingStartTime + 400);
            label.Transformations.Add(tr);
            spriteManager.Add(label);

            recordingEntry = new pSprite(GameBase.SmallFont, ConfigManager.sUsername,
                        FieldTypes.Window, OriginTypes.Centre,
                            ClockTypes.Game, new Vector2(320f, 270f),
                                  1.0f, true, Color.White, "popup");
            // Reuses the fade object of the second label, so the entry appears together with it.
            recordingEntry.Transformations.Add(tr);
            recordingEntry.CurrentScale = 2.0f;
            spriteManager.Add(recordingEntry);
        }
    }
}
