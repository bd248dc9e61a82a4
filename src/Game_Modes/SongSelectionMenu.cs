/*
 * Runs the beatmap selection screen for both play and edit. The constructor builds every sprite,
 * Update lays out and animates the beatmap tree each frame, and Draw pulses the logo on the beat.
 * Input comes in through handlers on static GameBase events, which Dispose removes. Hovering,
 * clicks, arrow keys, the wheel, search typing and the roulette all set hoverIndex and call
 * HoverLoad, which opens a group or makes a beatmap current and then calls ShowScores. Online
 * scores arrive through a callback that only raises OnlineScoresPending, so Update redraws them on
 * the next frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Primitives;
using osu.Graphics;
using System.IO;
using osu.Audio;
using Microsoft.Xna.Framework.Input;
using osu.Gameplay_Elements;
using System.Windows.Forms;
using osu.Graphics.UI_Elements;
using osu.Managers;
using Managers;
using Microsoft.Xna.Framework.Content;
using osu.Helpers;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using MenuItem = global::Managers.MenuItem;

namespace osu.Game_Modes
{
    /// <summary>
    /// The framework drives this component through Initialize, Update and Draw after the
    /// constructor has run; if the constructor set Exiting, all three return at once.
    /// </summary>
    class SongSelectionMenu : DrawableGameComponent
    {
        pSprite checkButton;
        pSprite modBackground;

        /// <summary>
        /// The seven mod toggles exist only in play mode and start fully transparent;
        /// buttonMods_OnClick fades them in, and SetMods then gives each the on or off look for its
        /// current ModManager state.
        /// </summary>
        pSprite modNoFail;
        pSprite modEasy;
        pSprite modNoVideo;
        pSprite modHidden;
        pSprite modSuddenDeath;
        pSprite modHardRock;
        pSprite modDoubleTime;

        /// <summary>
        /// Shown only while ModManager.ScoreMultiplier differs from 1.0; Update rewrites its text
        /// every frame.
        /// </summary>
        pSprite modMultiplier;

        SpriteManager spriteManager;
        /// <summary>
        /// HoverLoad rewrites these three lines for the current beatmap: the title, the creator
        /// line, and the length, BPM and hit count line.
        /// </summary>
        pSprite details;
        pSprite details2;
        pSprite details3;
        /// <summary>
        /// s_Osu and s_Osu1 are resized every Draw to pulse with the beat, while s_Osu2 is a nearly
        /// invisible clickable copy on top of them that starts the beatmap.
        /// </summary>
        pSprite s_Osu;
        pSprite s_Osu1;
        pSprite s_Osu2;

        private pSprite userStats;

        pSprite infoText;

        /// <summary>
        /// The toggle always shows the icon of the mode a click switches to, so the offline icon is
        /// shown while online scores are displayed.
        /// </summary>
        Texture2D s_RankOnline;
        Texture2D s_RankOffline;
        pSprite rankingModeButton;
        pSprite rankingDetails;
        pSprite buttonMods;
        pSprite buttonRandom;
        pSprite buttonOptions;
        pSprite rankModeToggle;
        pSprite rankPrev;
        pSprite rankNext;
        pSprite rankRefresh;

        private pSprite searchBackground;
        pSprite searchInfo;

        /// <summary>
        /// Holds the visible-item count of the tree entry under the pointer, or -1 when the pointer
        /// is over none. Update resets it every frame, and GameBase_OnClick reads it to decide
        /// whether a right click concerns the tree.
        /// </summary>
        private int hoverActualCount;

        /// <summary>
        /// Every sprite that ShowScores puts up for the scoreboard, including the no-records
        /// placeholder, is kept here so that ClearScores can fade them all out and empty the list.
        /// </summary>
        private List<pSprite> scoreList = new List<pSprite>();
        /// <summary>
        /// Holds one pair per sort tab: the tab sprite, whose TagNumeric holds its TreeSortMode
        /// value, and its text label. LoadTree recolours both parts.
        /// </summary>
        List<pSprite[]> Tabs = new List<pSprite[]>();
        pSprite searchText;
        pSprite searchQuery;

        /// <summary>
        /// True while the search panel is open. Typing then forces the tree to TreeSortMode.All and
        /// filters it.
        /// </summary>
        bool searchMode;

        /// <summary>
        /// The sort mode that was active when typing began. It stays None until a search starts,
        /// and Escape returns to this mode.
        /// </summary>
        TreeSortMode beforeSearch = TreeSortMode.None;

        /// <summary>
        /// Starts from ConfigManager.sOnlineDefault and is written back to it in Dispose, so the
        /// choice carries over to the next visit.
        /// </summary>
        bool OnlineScoreDisplay;
        private bool PlayMode;

        private ContentManager content;

        /// <summary>
        /// Set by LoadTree so that the next Update places each tree sprite directly at its target
        /// and fades it in, instead of tweening it from where it was; Update clears it at the end
        /// of the frame.
        /// </summary>
        private bool firstMove = true;
        /// <summary>
        /// The Level of the item last handled by HoverLoad. The roulette checks it for 0 so that it
        /// can step off a group root onto a beatmap.
        /// </summary>
        private int currentLevel;

        /// <summary>
        /// Recomputed at the end of each Update: true when the item under hoverIndex is the one
        /// HoverLoad last highlighted. A right click then opens the popup instead of loading.
        /// </summary>
        bool hoverCurrent;
        /// <summary>
        /// Index into TreeManager.MenuItems of the selected or hovered item, or -1 for none.
        /// LoadTree resets it, because indices change whenever the tree is sorted again.
        /// </summary>
        private int hoverIndex = -1;
        /// <summary>
        /// Counts frames spent over a different item before hoverIndex follows the pointer, so that
        /// a quick pass across the list does not switch the selection.
        /// </summary>
        internal int hoverChangeDelay = 0;
        /// <summary>
        /// Index of the root entry HoverLoad opened and highlighted, or -1. It is used to restore
        /// that root's inactive colours when another root opens or this one closes.
        /// </summary>
        private int hoverLastLoaded0 = -1;
        /// <summary>
        /// Index of the highlighted beatmap entry, or -1. hoverLastColour1 keeps the background
        /// colour that entry had before it was highlighted, so that it can be restored later.
        /// </summary>
        private int hoverLastLoaded1 = -1;
        private Color hoverLastColour1;
        /// <summary>
        /// The sort mode the tab colours were last set for. LoadTree recolours the tabs only when
        /// the requested mode differs from it.
        /// </summary>
        private TreeSortMode loadedMode = TreeSortMode.None;

        /// <summary>
        /// The number of frames to wait between roulette steps. It starts near zero so the first
        /// step is immediate, and grows by 1.4 times after each step until the roulette stops.
        /// </summary>
        private float rouletteSpeed = 0.0001f;
        /// <summary>
        /// Counts frames since the last roulette step and is compared with rouletteSpeed.
        /// </summary>
        private int rouletteCurrent;
        private bool rouletteActive;

        private pSprite avatar;

        /// <summary>
        /// Cleared by the first full HoverLoad. Until then, continuePlayback is not set even if the
        /// same audio file is already loaded.
        /// </summary>
        private bool FirstSelection = true;
        /// <summary>
        /// Passed to the tween that moves tree sprites. Update lets it grow toward 800 while the
        /// pointer is outside the list area and shrink back toward 200 inside it.
        /// </summary>
        private int scrollSpeed;

        /// <summary>
        /// The fraction leaf / leaf_count from the last Update, which locates the open group or the
        /// current group in the visible list. It becomes the scroll position whenever the pointer
        /// is not steering the list.
        /// </summary>
        private float hoverProgress;

        /// <summary>
        /// Given in 640x480 layout units, covering x from 270 to 640 over the full height. Mouse
        /// coordinates are divided by GameBase.WindowRatio before they are tested against it.
        /// </summary>
        Rectangle selectionValidArea = new Rectangle(270, 0, 370, 480);

        /// <summary>
        /// Milliseconds the pointer has stayed on the item at hoverIndex. Above 1000, Update loads
        /// that beatmap, and pb_OnClick sets it to 3000 to force that load on the next frame.
        /// </summary>
        double hoverTime;
        /// <summary>
        /// Set when HoverLoad reaches a beatmap entry. It stops Update from reloading the same
        /// hovered entry every frame and is cleared once the auto-load condition no longer holds.
        /// </summary>
        private bool hoverLoaded;

        /// <summary>
        /// Starts at 600 on each arrow key and counts down by 16 per Update. While it is above
        /// zero, HoverLoad skips the audio preview and the scores, so holding a key scrolls without
        /// reloading each entry.
        /// </summary>
        int keyCache;

        /// <summary>
        /// Set when the constructor bails out because there are no usable beatmaps. Update, Draw
        /// and Initialize then return at once.
        /// </summary>
        bool Exiting;

        /// <summary>
        /// Raised by Current_OnGotOnlineScores when an online fetch finishes. Update then calls
        /// ShowScores, which clears the flag again.
        /// </summary>
        bool OnlineScoresPending;

        /// <summary>
        /// The scroll position of the list, from 0 for the top to 1 for the bottom, recomputed
        /// every Update from the pointer or from hoverProgress.
        /// </summary>
        private float progress;

        bool buttonOptionsVisible = false;
        List<pButton> optionButtons = new List<pButton>();
        List<pButton> popupMenuButtons = new List<pButton>();

        /// <summary>
        /// Zero-based page of the scoreboard, six scores per page. HoverLoad resets it for every
        /// newly selected beatmap.
        /// </summary>
        int ScorePage;

        bool popupMenuActive = false;

        bool newFiles = false;

        /// <summary>
        /// Holds the MenuItems index of the root most recently opened by HoverLoad. The mouse wheel
        /// searches outward from this index for the next collapsed group.
        /// </summary>
        int openLevel;

        /// <summary>
        /// newBeatmapName is the path an update is downloaded to, which is the beatmap's file name
        /// with "_" appended. updateBeatmap is the beatmap that download replaces.
        /// </summary>
        string newBeatmapName;
        Beatmap updateBeatmap;

        /// <summary>
        /// Static so that it survives into the next instance: Refresh sets it, and the constructor
        /// reprocesses beatmaps when it is set and then clears it.
        /// </summary>
        static bool forceRefresh = false;

        internal SongSelectionMenu(Game game)
            : base(game)
        {
            // Textures named in content.Load calls come from the embedded resource set, and
            // Dispose unloads them all through this manager.
            content = new ResourceContentManager(GameBase.Instance.Services, Resource1.ResourceManager);

            OnlineScoreDisplay = ConfigManager.sOnlineDefault;

            // Play selection and edit selection share this class. PlayMode decides whether the
            // mods, scoreboard and option buttons are built, and the second argument passed to
            // TreeManager.SortTree.
            PlayMode = GameBase.GameState == GameStates.SelectPlay;

            // Beatmaps are reprocessed only when new files appear, when Refresh forced it, or when
            // the list is still empty. Otherwise the cached list is reused.
            newFiles = BeatmapManager.CheckNewFiles();
            if (newFiles || forceRefresh || BeatmapManager.BeatmapAvailable.Count == 0)
                BeatmapManager.ProcessBeatmaps();
            ScoreManager.InitializeScoreManager();

            forceRefresh = false;

            // Online scores are dropped for every beatmap, so the first online view of each
            // beatmap triggers a fresh fetch in ShowScores.
            foreach (Beatmap b in BeatmapManager.BeatmapAvailable)
                b.OnlineScores.Clear();

            //set score defaults.
            GameBase.ReplayMode = false;
            GameBase.ReplayStreaming = false;

            scrollSpeed = 200;

            // Play mode needs at least one entry that is not audio-only, while edit mode accepts
            // audio files alone. Without one, the screen returns to the menu and marks itself as
            // exiting, before any handler is subscribed or any sprite manager is created.
            if (BeatmapManager.BeatmapAvailable.Count == 0 || (PlayMode && BeatmapManager.BeatmapAvailable.Count - BeatmapManager.TotalAudioOnly == 0))
            {
                MessageBox.Show(@"You have no beatmaps!  Please place at least one beatmap or audio file in the songs directory before starting.", "osu!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                GameBase.LoadComplete();
                GameBase.Instance.ChangeMode(GameStates.Menu);
                Exiting = true;
                return;
            }

            if (BeatmapManager.Current != null)
            {
                // When play is selected and the current beatmap's file or audio is gone, Current
                // moves to the first available beatmap that still has its file. Find gives null if
                // none does.
                if (!BeatmapManager.Current.BeatmapPresent || !BeatmapManager.Current.AudioPresent)
                    if (GameBase.GameState == GameStates.SelectPlay)
                        BeatmapManager.Current = BeatmapManager.BeatmapAvailable.Find(delegate(Beatmap b)
                        {
                            return b.BeatmapPresent;
                        });
            }

            // These are static events and hold this instance until Dispose removes the same four
            // handlers.
            GameBase.OnKeyRepeat += new GameBase.RepeatKeyEventHandler(GameBase_OnKeyRepeat);
            GameBase.OnMouseWheelDown += new EventHandler(GameBase_OnMouseWheelDown);
            GameBase.OnMouseWheelUp += new EventHandler(GameBase_OnMouseWheelUp);
            GameBase.OnClick += new EventHandler(GameBase_OnClick);

            spriteManager = new SpriteManager();

            // The three detail lines stack at y -2, 18 and 33; the first uses the Japanese-capable
            // font at a larger scale for the title.
            details = new pSprite(GameBase.JapaneseFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(10, -2), 0.79F, true, Color.White);
            details.CurrentScale = 1.4f;
            spriteManager.Add(details);

            details2 = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(10, 18), 0.79F, true, Color.White);
            details2.CurrentScale = 1f;
            spriteManager.Add(details2);

            details3 = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(10, 33), 0.79F, true, Color.White);
            details3.CurrentScale = 1f;
            spriteManager.Add(details3);

            if (PlayMode)
            {
                modNoFail = new pSprite(content.Load<Texture2D>("selection-mod-nofail"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168, 390), 0.95F, true, Color.TransparentWhite);
                modNoFail.OnClick += new EventHandler(modNoFail_OnClick);
                modNoFail.IsClickable = true;
                modNoFail.ToolTip = "You can't fail.  No matter what.";
                modNoFail.HoverEffect = new Transformation(TransformationType.Scale, 1.0f, 1.2f, 0, 120);
                spriteManager.Add(modNoFail);

                modEasy = new pSprite(content.Load<Texture2D>("selection-mod-easy"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168, 340), 0.95F, true, Color.TransparentWhite);
                modEasy.OnClick += new EventHandler(modEasyMode_OnClick);
                modEasy.ToolTip = "Reduces overall difficulty - larger circles, more forgiving\nHP drain, less accuracy required.";
                modEasy.IsClickable = true;
                modEasy.HoverEffect = new Transformation(TransformationType.Scale, 1.0f, 1.2f, 0, 120);
                spriteManager.Add(modEasy);

                modNoVideo = new pSprite(content.Load<Texture2D>("selection-mod-novideo"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168, 240), 0.95F, true, Color.TransparentWhite);
                modNoVideo.OnClick += new EventHandler(modNoVideo_OnClick);
                modNoVideo.ToolTip = "A handy mod to disable video temporarily when required.";
                modNoVideo.IsClickable = true;
                modNoVideo.HoverEffect = new Transformation(TransformationType.Scale, 1.0f, 1.2f, 0, 120);
                spriteManager.Add(modNoVideo);

                modSuddenDeath = new pSprite(content.Load<Texture2D>("selection-mod-suddendeath"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(218, 390), 0.95F, true, Color.TransparentWhite);
                modSuddenDeath.OnClick += new EventHandler(modSuddenDeath_OnClick);
                modSuddenDeath.ToolTip = "Miss a note and fail.";
                modSuddenDeath.IsClickable = true;
                modSuddenDeath.HoverEffect = new Transformation(TransformationType.Scale, 1.0f, 1.2f, 0, 120);
                spriteManager.Add(modSuddenDeath);

                modHidden = new pSprite(content.Load<Texture2D>("selection-mod-hidden"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(168, 290), 0.95F, true, Color.TransparentWhite);
                modHidden.OnClick += new EventHandler(modHidden_OnClick);
                modHidden.ToolTip = "Play with no approach circles and fading notes for a slight\nscore advantage.";
                modHidden.IsClickable = true;
                modHidden.HoverEffect = new Transformation(TransformationType.Scale, 1.0f, 1.2f, 0, 120);
                spriteManager.Add(modHidden);

                modHardRock = new pSprite(content.Load<Texture2D>("selection-mod-hardrock"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(218, 340), 0.95F, true, Color.TransparentWhite);
                modHardRock.OnClick += new EventHandler(modHardRock_OnClick);
                modHardRock.ToolTip = "Everything just got a bit harder..";
                modHardRock.IsClickable = true;
                modHardRock.HoverEffect = new Transformation(TransformationType.Scale, 1.0f, 1.2f, 0, 120);
                spriteManager.Add(modHardRock);

                modDoubleTime = new pSprite(content.Load<Texture2D>("selection-mod-doubletime"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(218, 290), 0.95F, true, Color.TransparentWhite);
                modDoubleTime.OnClick += new EventHandler(modDoubleTime_OnClick);
                modDoubleTime.ToolTip = "Zoooooooooom";
                modDoubleTime.IsClickable = true;
                modDoubleTime.HoverEffect = new Transformation(TransformationType.Scale, 1.0f, 1.2f, 0, 120);
                spriteManager.Add(modDoubleTime);

                //background

                modBackground = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(139, 216), 0.5f, true, new Color(0, 0, 0, (byte)190));
                // The dark panel behind the mods is created with a translucent black start colour
                // but set fully transparent, so it stays hidden until buttonMods_OnClick fades it
                // in. It is clickable with an empty hover effect, like the top and bottom bars.
                modBackground.CurrentColour = Color.TransparentBlack;
                modBackground.UseVectorScale = true;
                modBackground.VectorScale = new Vector2(170, 325);
                modBackground.HoverEffect = new Transformation();
                modBackground.IsClickable = true;
                spriteManager.Add(modBackground);

                // Each bottom button is two sprites at the same spot. A plain image at depth 0.95
                // sits under an almost transparent "over" image at 0.96, which fades to full
                // opacity on hover and takes the click. The field ends up holding only the
                // overlay.
                buttonMods = new pSprite(content.Load<Texture2D>("selection-mods"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(140, 419), 0.95F, true, Color.White);
                spriteManager.Add(buttonMods);

                buttonMods = new pSprite(content.Load<Texture2D>("selection-mods-over"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(140, 419), 0.96f, true, new Color(255, 255, 255, 1));
                buttonMods.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1, 0, 150);
                buttonMods.IsClickable = true;
                buttonMods.OnClick += new EventHandler(buttonMods_OnClick);
                spriteManager.Add(buttonMods);

                buttonRandom = new pSprite(content.Load<Texture2D>("selection-random"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(188, 419), 0.95F, true, Color.White);
                spriteManager.Add(buttonRandom);

                buttonRandom = new pSprite(content.Load<Texture2D>("selection-random-over"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(188, 419), 0.96f, true, new Color(255, 255, 255, 1));
                buttonRandom.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1, 0, 150);
                buttonRandom.IsClickable = true;
                buttonRandom.OnClick += new EventHandler(buttonRandom_OnClick);
                spriteManager.Add(buttonRandom);


                buttonOptions = new pSprite(content.Load<Texture2D>("selection-options"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(236, 419), 0.95F, true, Color.White);
                spriteManager.Add(buttonOptions);

                buttonOptions = new pSprite(content.Load<Texture2D>("selection-options-over"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(236, 419), 0.96f, true, new Color(255, 255, 255, 1));
                buttonOptions.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1, 0, 150);
                buttonOptions.IsClickable = true;
                buttonOptions.OnClick += new EventHandler(buttonOptions_OnClick);
                spriteManager.Add(buttonOptions);

                // The four option buttons stack upward from y 398 in 21-pixel steps (398, 377,
                // 356, 335), so the first one added sits lowest, next to the options button.
                int startY = 398;
                int heightBetween = 21;
                optionButtons.Add(new pButton(spriteManager, "Clear Unplayed List", new Vector2(236, startY), new Vector2(160, 20), 0.9F, Color.Crimson, new EventHandler(optionClearUnplayed)));
                startY -= heightBetween;
                optionButtons.Add(new pButton(spriteManager, "Remove Selected Beatmap", new Vector2(236, startY), new Vector2(160, 20), 0.9F, Color.Crimson, new EventHandler(optionDeleteBeatmap)));
                startY -= heightBetween;
                optionButtons.Add(new pButton(spriteManager, "Add to FavouritesB", new Vector2(236, startY), new Vector2(160, 20), 0.9F, Color.Crimson, new EventHandler(optionAddFavouriteB)));
                startY -= heightBetween;
                optionButtons.Add(new pButton(spriteManager, "Add to FavouritesA", new Vector2(236, startY), new Vector2(160, 20), 0.9F, Color.Crimson, new EventHandler(optionAddFavouriteA)));

                // The option buttons start invisible; buttonOptions_OnClick fades them in and out.
                foreach (pButton p in optionButtons)
                    foreach (pSprite s in p.sprites)
                        s.CurrentColour = Color.TransparentWhite;

                modMultiplier = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(140, 408), 1f, true, Color.White);
                modMultiplier.CurrentScale = 0.8f;
                spriteManager.Add(modMultiplier);

                userStats = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(370, 420), 0.94F, true, Color.White);
                userStats.CurrentScale = 0.8f;
                spriteManager.Add(userStats);

                // Stats are requested only when a username is configured; otherwise a fixed notice
                // is shown.
                if (ConfigManager.sUsername.Length > 0)
                    ScoreManager.ShowStats(userStats, true);
                else
                    userStats.Text = "Not logged in!";

                s_RankOffline = content.Load<Texture2D>("rank-offline");
                s_RankOnline = content.Load<Texture2D>("rank-online");

                // The scoreboard controls sit in one row at y 66, 27 pixels apart: the mode toggle
                // at x 130, then previous at 157, next at 184 and refresh at 211.
                int buttonsPosition = 130;
                int buttonSpacing = 27;

                rankModeToggle = new pSprite(ConfigManager.sOnlineDefault ? s_RankOffline : s_RankOnline, FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(buttonsPosition, 66), 0.95F, true, new Color(255, 255, 255, 150));
                rankModeToggle.OnClick += new EventHandler(rankModeToggle_OnClick);
                rankModeToggle.IsClickable = true;
                rankModeToggle.ToolTip = ConfigManager.sOnlineDefault ? "Switch to local scoreboard" : "Switch to online scoreboard";
                rankModeToggle.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 00, 100);
                spriteManager.Add(rankModeToggle);
                buttonsPosition += buttonSpacing;


                // Previous, next and refresh start with zero alpha; ShowScores fades them in or
                // out depending on the page and the score mode.
                rankPrev = new pSprite(content.Load<Texture2D>("rank-prev"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(buttonsPosition, 66), 0.95F, true, new Color(255, 255, 255, 0));
                rankPrev.OnClick += new EventHandler(rankPrev_OnClick);
                rankPrev.IsClickable = true;
                rankPrev.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 00, 100);
                rankPrev.ToolTip = "Previous Page";
                spriteManager.Add(rankPrev);
                buttonsPosition += buttonSpacing;

                rankNext = new pSprite(content.Load<Texture2D>("rank-next"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(buttonsPosition, 66), 0.95F, true, new Color(255, 255, 255, 0));
                rankNext.OnClick += new EventHandler(rankNext_OnClick);
                rankNext.IsClickable = true;
                rankNext.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 00, 100);
                rankNext.ToolTip = "Next Page";
                spriteManager.Add(rankNext);
                buttonsPosition += buttonSpacing;

                rankRefresh = new pSprite(content.Load<Texture2D>("rank-refresh"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(buttonsPosition, 66), 0.95F, true, new Color(255, 255, 255, 0));
                rankRefresh.OnClick += new EventHandler(rankRefresh_OnClick);
                rankRefresh.IsClickable = true;
                rankRefresh.ToolTip = "Refresh Scores";
                rankRefresh.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 00, 100);
                spriteManager.Add(rankRefresh);

                pSprite mrButton = new pSprite(content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(20, 76), 0.7F, true, Color.Black);
                spriteManager.Add(mrButton);
            }
            else
            {
                // Mods do not apply in edit selection, so they are cleared here, and a hint about
                // dropping audio files is shown in their place.
                ModManager.ModStatus = Mods.None;

                pSprite mrButton = new pSprite(content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(50, 160), 0.5F, true, Color.Black);
                spriteManager.Add(mrButton);

                mrButton = new pSprite(GameBase.NormalFont, "Drop an mp3/ogg file here\nto import it!",
                    FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(110, 160), 0.51F, true, Color.GreenYellow);
                mrButton.CurrentScale = 1.2f;
                spriteManager.Add(mrButton);
            }

            // All three logo sprites share one position. Only s_Osu2 is clickable, and its hit
            // area is a circle of radius 125 rather than its rectangle.
            s_Osu = new pSprite(content.Load<Texture2D>("menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                new Vector2(600, 450), 0.95F, true, Color.White);
            s_Osu.CurrentScale = 0.4f;
            spriteManager.Add(s_Osu);

            s_Osu1 = new pSprite(content.Load<Texture2D>("menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                new Vector2(600, 450), 0.95F, true, Color.White);
            s_Osu1.CurrentScale = 0.4f;
            spriteManager.Add(s_Osu1);

            s_Osu2 = new pSprite(content.Load<Texture2D>("menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                new Vector2(600, 450), 1F, true, new Color(255, 255, 255, 1));
            s_Osu2.OnClick += new EventHandler(start_OnClick);
            s_Osu2.IsClickable = true;
            s_Osu2.CurrentScale = 0.55f;
            s_Osu2.Circular = true;
            s_Osu2.Radius = 125;
            s_Osu2.HoverEffect = new Transformation(TransformationType.Fade, 0.01f, 1, 0, 100);
            // On a click the overlay grows from 0.8 to 4 times its size while fading from full to
            // zero over 800 ms; start_OnClick moves the other two logo sprites away so that only
            // this effect remains.
            Transformation t = new Transformation(TransformationType.Fade | TransformationType.Scale, 0.8f, 4f, 0, 800);
            t.StartAlpha = 1;
            t.EndAlpha = 0;
            t.Easing = EasingTypes.In;
            s_Osu2.ClickEffect = t;
            spriteManager.Add(s_Osu2);

            // OriginPosition places the back button's bottom edge, rather than its top, at the
            // bottom of the screen at y 480.
            pSprite mrReturn = new pSprite(SkinManager.Load("menu-back"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 480), 0.9F, true, new Color(255, 255, 255, 153));
            mrReturn.OriginPosition = new Vector2(0, 146);
            mrReturn.OnClick += new EventHandler(back_OnClick);
            mrReturn.IsClickable = true;
            mrReturn.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 00, 300);
            spriteManager.Add(mrReturn);

            rankingModeButton = new pSprite(GameBase.NormalFont, "",
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5, 55), 1.0F, true, Color.GreenYellow);
            rankingModeButton.CurrentScale = 1.3f;
            spriteManager.Add(rankingModeButton);

            rankingDetails = new pSprite(GameBase.NormalFont, "",
                FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5, 78), 1.0F, true, Color.White);
            rankingDetails.CurrentScale = 1.2f;
            spriteManager.Add(rankingDetails);

            pSprite mrField = new pSprite(SkinManager.Load("playfield"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0F, true, new Color(85, 143, 208));
            spriteManager.Add(mrField);

            float depth = 0.5f;

            int mitp = 280;

            depth = 0.86f;

            // One tab is built for each TreeSortMode name except None and Search. The first five
            // sit in a row at y 44, starting at x 280 and stepping 74 pixels. From the sixth on,
            // tabs are shifted 350 pixels left and up to y 30, so the sixth lands at x 300.
            int i = 0;
            foreach (string s in Enum.GetNames(typeof(TreeSortMode)))
            {
                if (s == "None" || s == "Search")
                    continue;

                // Before the sixth tab, one extra tab-shaped sprite is added at the next first-row
                // slot, x 650, and the depth of the following tabs is lowered by 0.12.
                if (i == 5)
                {
                    pSprite centerSprite = new pSprite(content.Load<Texture2D>("selection-tab"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(mitp, 44), depth, true, new Color(160, 8, 42));
                    centerSprite.OriginPosition = new Vector2(70, 12);
                    spriteManager.Add(centerSprite);

                    depth -= 0.12f;
                }

                Vector2 pos;

                if (i < 5)
                    pos = new Vector2(mitp, 44);
                else
                    pos = new Vector2(mitp - 350, 30);

                pSprite[] tabComponents = new pSprite[2];

                pSprite mrTab = new pSprite(content.Load<Texture2D>("selection-tab"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, pos, depth, true, Color.Crimson);
                mrTab.IsClickable = true;
                mrTab.OnClick += new EventHandler(tab_OnClick);
                mrTab.OriginPosition = new Vector2(70, 12);
                // Storing the numeric enum value lets tab_OnClick and LoadTree map a clicked
                // sprite back to its sort mode.
                mrTab.TagNumeric = (int)(TreeSortMode)Enum.Parse(typeof(TreeSortMode), s);

                tabComponents[0] = mrTab;


                // Underscores in enum names become spaces on screen, and the label is centred on
                // the tab by using half of its measured size as its origin.
                pSprite sortName = new pSprite(GameBase.SmallFont, s.Replace('_', ' '), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    pos, depth + 0.1f, true, Color.White);
                sortName.CurrentScale = 0.85f;
                sortName.OriginPosition = sortName.Font.MeasureString(s) * 0.5f - new Vector2(0, 4);
                tabComponents[1] = sortName;

                spriteManager.Add(sortName);

                spriteManager.Add(mrTab);

                // The tiny depth step keeps each later tab just behind the previous one, so
                // overlapping tabs keep a fixed order.
                depth -= 0.0001f;

                mitp += 74;
                i++;

                Tabs.Add(tabComponents);
            }

            searchText = new pSprite(GameBase.NormalFont, "Search:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                new Vector2(420, 54), 0.81F, true, Color.GreenYellow);
            spriteManager.Add(searchText);

            searchQuery = new pSprite(GameBase.NormalFont, "type to begin!", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                new Vector2(466, 54), 0.81F, true, Color.White);
            spriteManager.Add(searchQuery);

            searchInfo = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                new Vector2(420, 66), 0.81F, true, Color.White);
            searchInfo.CurrentScale = 0.8f;
            spriteManager.Add(searchInfo);

            // The search background starts at y 46 with low alpha; ShowSearch and ResetSearch
            // slide it between 46 and 54 and change its opacity.
            searchBackground = new pSprite(content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                new Vector2(626, 46), 0.7F, true, new Color(0, 0, 0, 102));
            spriteManager.Add(searchBackground);

            // Building the tree here fills TreeManager.MenuItems, which the initial selection
            // below searches.
            LoadTree(TreeManager.CurrentSortMode);

            // In edit selection with new files, the last tree item is selected. In play selection
            // with new files, it is the last item whose checksum matches the newest entry in
            // GameBase.NewFiles. Otherwise it is the last item showing the current beatmap.
            if (newFiles && !PlayMode)
            {
                hoverIndex = TreeManager.MenuItems.Count - 1;
            }
            else if (newFiles && GameBase.NewFiles.Count > 0)
                hoverIndex = TreeManager.MenuItems.FindLastIndex(delegate(MenuItem m)
                {
                    return m.Beatmap != null && m.Beatmap.BeatmapChecksum == GameBase.NewFiles[GameBase.NewFiles.Count - 1];
                });
            else
                hoverIndex = TreeManager.MenuItems.FindLastIndex(delegate(MenuItem m)
                {
                    return m.Beatmap == BeatmapManager.Current;
                });

            // When an item was found, its parent root is loaded first and then the item itself.
            // Otherwise HoverLoad runs with hoverIndex -1, which only refreshes the details and
            // scores of the current beatmap, or a prompt is shown when in play mode with no usable
            // current beatmap.
            if (hoverIndex >= 0)
            {
                int pos = hoverIndex;
                // This walks back toward the start of the list to the nearest Level 0 entry,
                // opening that group before the beatmap inside it is selected; index 0 is never
                // checked.
                for (int d = pos; d > 0; d--)
                {
                    if (TreeManager.MenuItems[d].Level == 0)
                    {
                        hoverIndex = d;
                        HoverLoad();
                        break;
                    }
                }
                hoverIndex = pos;
                HoverLoad();
            }
            else if (BeatmapManager.Current.BeatmapPresent || !PlayMode)
                HoverLoad();
            else
            {
                // The prompt is put into scoreList so that the first ShowScores call fades it out
                // with the other scoreboard sprites.
                pSprite ps = new pSprite(GameBase.SmallFont, "Please select a song!", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                new Vector2(10, 110), 0.9F, true, Color.White);
                ps.CurrentScale = 1.4f;
                spriteManager.Add(ps);
                scoreList.Add(ps);
            }


            // Two wide black bars at the top edge and the bottom edge, both clickable with an
            // empty hover effect.
            pSprite mrTopBackground = new pSprite(content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game,
                new Vector2(-150, -1), 0.7F, true, Color.Black);
            mrTopBackground.HoverEffect = new Transformation();
            mrTopBackground.CurrentScale = 2;
            mrTopBackground.IsClickable = true;
            spriteManager.Add(mrTopBackground);

            mrTopBackground = new pSprite(content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game,
                new Vector2(-150, 480), 0.7F, true, Color.Black);
            mrTopBackground.HoverEffect = new Transformation();
            mrTopBackground.IsClickable = true;
            mrTopBackground.CurrentScale = 2;
            spriteManager.Add(mrTopBackground);
        }

        /// <summary>
        /// Handles every click on the screen. A right click over a visible tree item either loads
        /// that item or, when it is already the loaded one, opens the popup menu at the pointer.
        /// Any other click closes an open popup. While the popup is open, Update leaves
        /// hoverActualCount at -1, so clicks fall to the last branch.
        /// </summary>
        void GameBase_OnClick(object sender, EventArgs e)
        {
            if (GameBase.mouseRight == ButtonState.Pressed && hoverActualCount >= 0)
            {
                // Closing first means that a right click on the loaded item moves the popup to the
                // new pointer position instead of leaving the old one open.
                if (popupMenuActive) TogglePopup();

                if (!hoverCurrent)
                    HoverLoad();
                else
                    TogglePopup();
            }
            else if (popupMenuActive)
                TogglePopup();
        }

        /// <summary>
        /// Opening builds three 80x20 buttons at the pointer and fades them in over 200 ms. Closing
        /// fades them out and forgets them. IgnoreHover keeps the sprites beneath from reacting
        /// while the popup is up.
        /// </summary>
        void TogglePopup()
        {
            popupMenuActive = !popupMenuActive;
            Console.WriteLine("popup is " + popupMenuActive.ToString());

            if (popupMenuActive)
            {
                spriteManager.IgnoreHover = true;

                Transformation trans = new Transformation(TransformationType.Fade, 0, 1, GameBase.Time, GameBase.Time + 200);

                // The pointer is converted from window pixels into 640x480 layout units so that
                // the buttons line up with the rest of the layout.
                int startY = (int)(GameBase.MousePosition.Y / GameBase.WindowRatio);
                int startX = (int)(GameBase.MousePosition.X / GameBase.WindowRatio);
                int heightBetween = 20;

                // In the right half of the window the menu opens 80 units to the left, and in the
                // bottom half 60 units upward, which is its full width and its three 20-unit rows,
                // so that it stays on screen.
                if (GameBase.MousePosition.X > GameBase.WindowWidth / 2)
                    startX -= 80;
                if (GameBase.MousePosition.Y > GameBase.WindowHeight / 2)
                    startY -= 60;

                popupMenuButtons.Add(new pButton(spriteManager, "Add to FavA", new Vector2(startX, startY), new Vector2(80, 20), 0.9F, Color.DarkSlateBlue, new EventHandler(optionAddFavouriteA)));

                startY += heightBetween;
                popupMenuButtons.Add(new pButton(spriteManager, "Add to FavB", new Vector2(startX, startY), new Vector2(80, 20), 0.9F, Color.DarkSlateBlue, new EventHandler(optionAddFavouriteB)));

                startY += heightBetween;
                // Within a favourites view the same handler only removes the beatmap from that
                // list, so the label there says Remove instead of Delete.
                popupMenuButtons.Add(new pButton(spriteManager,
                    TreeManager.CurrentSortMode == TreeSortMode.FavouritesA || TreeManager.CurrentSortMode == TreeSortMode.FavouritesB ? "Remove" : "Delete",
                    new Vector2(startX, startY), new Vector2(80, 20), 0.9F, Color.DarkSlateBlue, new EventHandler(optionDeleteBeatmap)));

                foreach (pButton p in popupMenuButtons)
                    foreach (pSprite s in p.sprites)
                        s.Transformations.Add(trans);

            }
            else
            {
                spriteManager.IgnoreHover = false;

                Transformation trans = new Transformation(TransformationType.Fade, 1, 0, GameBase.Time, GameBase.Time + 200);

                foreach (pButton p in popupMenuButtons)
                    foreach (pSprite s in p.sprites)
                    {
                        s.Transformations.Add(trans);
                        // AlwaysDraw is cleared on the outgoing buttons, as ClearScores and
                        // LoadTree do for sprites they discard, and the list is emptied so that
                        // the next open builds new buttons.
                        s.AlwaysDraw = false;
                    }

                popupMenuButtons.Clear();
            }
        }

        /// <summary>
        /// Adds every beatmap in the current beatmap's folder, meaning all difficulties of the set,
        /// to FavouritesA by checksum. Checksums already in the list are skipped, so repeating the
        /// action adds no duplicates. An open options panel is then closed.
        /// </summary>
        void optionAddFavouriteA(object sender, EventArgs e)
        {
            List<Beatmap> thisFolder = BeatmapManager.BeatmapAvailable.FindAll(delegate(Beatmap b)
            {
                return b.ContainingFolder == BeatmapManager.Current.ContainingFolder;
            });

            foreach (Beatmap bm in thisFolder)
                if (!GameBase.FavouritesA.Contains(bm.BeatmapChecksum))
                    GameBase.FavouritesA.Add(bm.BeatmapChecksum);

            GameBase.ShowMessage("Added " + BeatmapManager.Current.DisplayTitle + " to FavouritesA", Color.LimeGreen, 3000);
            if (buttonOptionsVisible) buttonOptions_OnClick(null, null);
        }

        /// <summary>
        /// Does the same as optionAddFavouriteA but for FavouritesB: every beatmap in the current
        /// folder is added by checksum without duplicates, and an open options panel is closed.
        /// </summary>
        void optionAddFavouriteB(object sender, EventArgs e)
        {
            List<Beatmap> thisFolder = BeatmapManager.BeatmapAvailable.FindAll(delegate(Beatmap b)
            {
                return b.ContainingFolder == BeatmapManager.Current.ContainingFolder;
            });

            foreach (Beatmap bm in thisFolder)
                if (!GameBase.FavouritesB.Contains(bm.BeatmapChecksum))
                    GameBase.FavouritesB.Add(bm.BeatmapChecksum);

            GameBase.ShowMessage("Added " + BeatmapManager.Current.DisplayTitle + " to FavouritesB", Color.LimeGreen, 3000);
            if (buttonOptionsVisible) buttonOptions_OnClick(null, null);
        }


        /// <summary>
        /// Its meaning depends on the view. In a favourites view that holds the current beatmap,
        /// every beatmap of its folder leaves that list and the tree is rebuilt. Otherwise, after a
        /// Yes in a dialog, the whole containing folder is deleted from disk and the screen
        /// reloads.
        /// </summary>
        void optionDeleteBeatmap(object sender, EventArgs e)
        {
            if (TreeSortMode.FavouritesA == TreeManager.CurrentSortMode && GameBase.FavouritesA.Contains(BeatmapManager.Current.BeatmapChecksum))
            {
                List<Beatmap> thisFolder = BeatmapManager.BeatmapAvailable.FindAll(delegate(Beatmap b)
                {
                    return b.ContainingFolder == BeatmapManager.Current.ContainingFolder;
                });

                foreach (Beatmap bm in thisFolder)
                    if (GameBase.FavouritesA.Contains(bm.BeatmapChecksum))
                        GameBase.FavouritesA.Remove(bm.BeatmapChecksum);

                if (buttonOptionsVisible) buttonOptions_OnClick(null, null);
                GameBase.ShowMessage("Removed " + BeatmapManager.Current.DisplayTitle + " from FavouritesA", Color.OrangeRed, 3000);
                LoadTree(TreeSortMode.FavouritesA);
                return;
            }
            else if (TreeSortMode.FavouritesB == TreeManager.CurrentSortMode && GameBase.FavouritesB.Contains(BeatmapManager.Current.BeatmapChecksum))
            {
                List<Beatmap> thisFolder = BeatmapManager.BeatmapAvailable.FindAll(delegate(Beatmap b)
                {
                    return b.ContainingFolder == BeatmapManager.Current.ContainingFolder;
                });

                foreach (Beatmap bm in thisFolder)
                    if (GameBase.FavouritesB.Contains(bm.BeatmapChecksum))
                        GameBase.FavouritesB.Remove(bm.BeatmapChecksum);

                LoadTree(TreeSortMode.FavouritesB);
                GameBase.ShowMessage("Removed " + BeatmapManager.Current.DisplayTitle + " from FavouritesB", Color.OrangeRed, 3000);
                if (buttonOptionsVisible) buttonOptions_OnClick(null, null);
                return;
            }

            if (DialogResult.Yes == MessageBox.Show("Are you sure you wish to delete this beatmap from disk?", "osu!", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
            {
                // The current beatmap's audio is the one being previewed, so the music is freed
                // before its folder is removed recursively.
                AudioEngine.FreeMusic();
                Directory.Delete(BeatmapManager.Current.ContainingFolder, true);
                GameBase.ShowMessage("Deleted " + BeatmapManager.Current.DisplayTitle + " from disk!", Color.Red, 3000);
                BeatmapManager.Current = BeatmapManager.BeatmapAvailable[0];

                // Refresh rebuilds the screen with forceRefresh set, so the beatmap list is
                // reprocessed without the deleted folder.
                Refresh();
            }
        }

        /// <summary>
        /// Empties GameBase.NewFiles, closes the options panel it was clicked from, and rebuilds
        /// the tree in the current mode so the change shows.
        /// </summary>
        void optionClearUnplayed(object sender, EventArgs e)
        {
            GameBase.NewFiles.Clear();
            GameBase.ShowMessage("Cleared all songs from unplayed list.", Color.SkyBlue, 3000);
            buttonOptions_OnClick(null, null);
            LoadTree(TreeManager.CurrentSortMode);
        }

        /// <summary>
        /// Toggles the options panel. Each button's sprites get a 300 ms move and fade, and each
        /// button starts 50 ms after the one before it, so four buttons begin at +0, +50, +100 and
        /// +150 ms.
        /// </summary>
        void buttonOptions_OnClick(object sender, EventArgs e)
        {
            buttonOptionsVisible = !buttonOptionsVisible;

            int startTime = GameBase.Time;
            bool first = true;

            if (buttonOptionsVisible)
            {
                foreach (pButton p in optionButtons)
                {
                    foreach (pSprite s in p.sprites)
                    {
                        Transformation t = new Transformation();
                        t.Type = TransformationType.Movement | TransformationType.Fade;

                        t.StartAlpha = s.CurrentColour.A / 255f;
                        t.EndAlpha = 1;

                        // When showing, every button but the lowest rises 12 pixels into place,
                        // and each fade starts from the sprite's current alpha, so a toggle in
                        // mid-animation does not jump.
                        t.StartPosition = s.StartPosition + (first ? Vector2.Zero : new Vector2(0, 12));
                        t.EndPosition = s.StartPosition;

                        t.Time1 = startTime;
                        t.Time2 = startTime + 300;

                        t.Easing = EasingTypes.In;
                        s.Transformations.Add(t);
                    }
                    first = false;
                    startTime += 50;
                }
            }
            else
            {
                foreach (pButton p in optionButtons)
                {
                    foreach (pSprite s in p.sprites)
                    {
                        Transformation t = new Transformation();
                        t.Type = TransformationType.Movement | TransformationType.Fade;

                        t.StartAlpha = s.CurrentColour.A / 255f;
                        t.EndAlpha = 0;

                        // When hiding, each sprite slides 10 pixels right from wherever it is now
                        // while it fades to zero.
                        t.StartPosition =  s.CurrentPosition;
                        t.EndPosition = s.CurrentPosition + new Vector2(10,0);

                        t.Time1 = startTime;
                        t.Time2 = startTime + 300;

                        t.Easing = EasingTypes.In;
                        s.Transformations.Add(t);
                    }
                    startTime += 50;
                }
            }
        }

        /// <summary>
        /// Whether modNoFail is visible stands in for the state of the whole mod panel. Hiding
        /// fades the background and each toggle out over 100 ms, while showing fades the background
        /// in and lets SetMods set each toggle's alpha and scale.
        /// </summary>
        void buttonMods_OnClick(object sender, EventArgs e)
        {
            if (modNoFail.IsVisible)
            {
                modBackground.FadeOut(100);
                modNoFail.FadeOut(100);
                modEasy.FadeOut(100);
                modHidden.FadeOut(100);
                modNoVideo.FadeOut(100);
                modHidden.FadeOut(100);
                modSuddenDeath.FadeOut(100);
                modHardRock.FadeOut(100);
                modDoubleTime.FadeOut(100);
            }
            else
            {
                modBackground.FadeIn(100);
                SetMods();
            }
        }

        void buttonRandom_OnClick(object sender, EventArgs e)
        {
            StartRoulette();
        }

        /// <summary>
        /// A click on the tab already shown does nothing. Otherwise it stops the roulette, closes
        /// the search, and rebuilds the tree for the tab's mode.
        /// </summary>
        void tab_OnClick(object sender, EventArgs e)
        {
            if ((int)TreeManager.CurrentSortMode == (sender as pSprite).TagNumeric) return;

            rouletteActive = false;
            ResetSearch();

            LoadTree((TreeSortMode)(sender as pSprite).TagNumeric);
        }

        /// <summary>
        /// Only acts while the search is open. It puts back the placeholder text and moves the
        /// panel up from y 54 to 46, fading it to 0.4 alpha over 200 ms.
        /// </summary>
        void ResetSearch()
        {
            if (searchMode)
            {
                searchMode = false;
                searchQuery.Text = "type to begin!";

                Transformation t = new Transformation(TransformationType.Movement | TransformationType.Fade, searchBackground.CurrentColour.A / 255.0f, 0.4F, GameBase.Time, GameBase.Time + 200);
                t.StartPosition = new Vector2(626, 54);
                t.EndPosition = new Vector2(626, 46);
                t.Easing = EasingTypes.In;
                searchBackground.Transformations.Add(t);

                searchInfo.FadeOut(200);
            }
        }

        /// <summary>
        /// Opens the search panel once: the background moves from y 46 down to 54 and fades to 0.95
        /// alpha over 300 ms, and the match count line fades in. Further calls while the panel is
        /// open return at once.
        /// </summary>
        void ShowSearch()
        {
            if (searchMode)
                return;

            Transformation t = new Transformation(TransformationType.Movement | TransformationType.Fade, searchBackground.CurrentColour.A / 255.0f, 0.95F, GameBase.Time, GameBase.Time + 300);
            t.StartPosition = new Vector2(626, 46);
            t.EndPosition = new Vector2(626, 54);
            t.Easing = EasingTypes.In;

            searchInfo.FadeIn(300);

            searchBackground.Transformations.Add(t);
            searchMode = true;
        }

        /// <summary>
        /// Rebuilds the tree for a sort mode, with None treated as All. The hover and open-group
        /// state is reset because item indices change. The old tree sprites fade out over 500 ms,
        /// TreeManager.SortTree builds the new ones, and each new sprite is made clickable and
        /// added to the sprite manager.
        /// </summary>
        void LoadTree(TreeSortMode sort)
        {
            if (sort == TreeSortMode.None)
                sort = TreeSortMode.All;

            firstMove = true;

            hoverIndex = -1;
            hoverLastLoaded1 = -1;
            hoverLastLoaded0 = -1;
            openLevel = 0;

            if (sort != loadedMode)
            {
                for (int d = 0; d < Tabs.Count; d++)
                {
                    // The chosen tab turns light with a black label and moves 0.09 forward in
                    // depth. The others turn crimson with white labels and sit just behind their
                    // own labels.
                    if (Tabs[d][0].TagNumeric == (int)sort)
                    {
                        Tabs[d][0].FadeColour(Color.AliceBlue, 100);
                        Tabs[d][1].FadeColour(Color.Black, 100);
                        Tabs[d][0].Depth += 0.09f;
                    }
                    else
                    {
                        Tabs[d][0].FadeColour(Color.Crimson, 400);
                        Tabs[d][1].FadeColour(Color.White, 400);
                        Tabs[d][0].Depth = Tabs[d][1].Depth - 0.1f;
                    }
                }
            }

            loadedMode = sort;

            if (TreeManager.TreeSprites != null)
                foreach (pSprite s in TreeManager.TreeSprites)
                {
                    s.FadeOut(500);
                    s.AlwaysDraw = false;
                }


            // The second argument is true in edit selection and false in play selection.
            TreeManager.SortTree(sort, !PlayMode);

            foreach (pSprite s in TreeManager.TreeSprites)
            {
                s.OnClick += new EventHandler(pb_OnClick);
                s.IsClickable = true;
                spriteManager.Add(s);
            }

            firstMove = true;
        }

        /// <summary>
        /// Looks back from the open group for the nearest collapsed root that has children, and
        /// opens it. At index 0 the loop has nothing to search.
        /// </summary>
        void GameBase_OnMouseWheelUp(object sender, EventArgs e)
        {
            for (int i = openLevel - 1; i >= 0; i--)
            {
                if (TreeManager.MenuItems[i].Level == 0 && TreeManager.MenuItems[i].ChildrenHidden && TreeManager.MenuItems[i].Children.Count > 0)
                {
                    hoverIndex = i;
                    HoverLoad();

                    return;
                }
            }
        }

        /// <summary>
        /// Looks forward from the open group for the next collapsed root that has children, and
        /// opens it. Past the last such root the wheel does nothing.
        /// </summary>
        void GameBase_OnMouseWheelDown(object sender, EventArgs e)
        {
            for (int i = openLevel + 1; i < TreeManager.MenuItems.Count; i++)
            {
                if (TreeManager.MenuItems[i].Level == 0 && TreeManager.MenuItems[i].ChildrenHidden && TreeManager.MenuItems[i].Children.Count > 0)
                {
                    hoverIndex = i;
                    HoverLoad();

                    return;
                }
            }
        }

        void rankRefresh_OnClick(object sender, EventArgs e)
        {
            RefreshScores();
        }

        void rankNext_OnClick(object sender, EventArgs e)
        {
            NextPage();
        }

        void rankPrev_OnClick(object sender, EventArgs e)
        {
            PrevPage();
        }

        /// <summary>
        /// A switch to local scores resets the page to 0, while a switch to online keeps the
        /// current page; ShowScores then redraws the board for the new source.
        /// </summary>
        void rankModeToggle_OnClick(object sender, EventArgs e)
        {
            OnlineScoreDisplay = !OnlineScoreDisplay;
            rankModeToggle.Texture = OnlineScoreDisplay ? s_RankOffline : s_RankOnline;
            rankModeToggle.ToolTip = OnlineScoreDisplay ? "Switch to local scoreboard" : "Switch to online scoreboard";
            if (!OnlineScoreDisplay)
                ScorePage = 0;

            ShowScores();
        }

        void ResetMods()
        {
            ModManager.Reset();
        }

        /// <summary>
        /// Sets each mod toggle's look from its ModManager state; this is used when the mod panel
        /// is shown.
        /// </summary>
        void SetMods()
        {
            modSet(modNoFail, ModManager.CheckActive(Mods.NoFail));
            modSet(modEasy, ModManager.CheckActive(Mods.EasyMode));
            modSet(modNoVideo, ModManager.CheckActive(Mods.NoVideo));
            modSet(modHidden, ModManager.CheckActive(Mods.Hidden));
            modSet(modSuddenDeath, ModManager.CheckActive(Mods.SuddenDeath));
            modSet(modDoubleTime, ModManager.CheckActive(Mods.DoubleTime));
            modSet(modHardRock, ModManager.CheckActive(Mods.HardRock));
        }

        /// <summary>
        /// Fades the toggle to alpha 1 when it is on and 0.7 when it is off, over 200 ms. An active
        /// mod also grows to 1.16 and loses its hover effect, while an inactive one shrinks back to
        /// 1.0 and gets a 0.6 to 0.8 hover fade.
        /// </summary>
        void modSet(pSprite modButton, bool status)
        {
            Transformation t = new Transformation(TransformationType.Fade, modButton.CurrentColour.A / 255.0f, status ? 1 : 0.7f, GameBase.Time, GameBase.Time + 200);

            modButton.Transformations.Add(t);

            float curScale = modButton.CurrentScale;

            if (status)
            {
                Transformation t2 = new Transformation(TransformationType.Scale, curScale, 1.16f, GameBase.Time, GameBase.Time + 120);
                t2.Easing = EasingTypes.In;
                modButton.Transformations.Add(t2);
                modButton.HoverEffect = null;
            }
            else
            {
                Transformation t2 = new Transformation(TransformationType.Scale, curScale, 1.0f, GameBase.Time, GameBase.Time + 120);
                t2.Easing = EasingTypes.Out;
                modButton.Transformations.Add(t2);
                modButton.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 0.8f, 0, 80);
            }
        }

        /// <summary>
        /// NoFail and SuddenDeath are treated as a pair: turning this one on also turns SuddenDeath
        /// off if it is on, and updates SuddenDeath's look.
        /// </summary>
        void modNoFail_OnClick(object sender, EventArgs e)
        {
            ModManager.ModNoFail = !ModManager.ModNoFail;

            modSet((pSprite)sender, ModManager.ModNoFail);

            if (ModManager.ModSuddenDeath)
            {
                ModManager.ModSuddenDeath = !ModManager.ModSuddenDeath;
                modSet(modSuddenDeath, ModManager.ModSuddenDeath);
            }
        }

        /// <summary>
        /// EasyMode and HardRock form a pair of the same kind: HardRock is turned off and redrawn
        /// if it is on.
        /// </summary>
        void modEasyMode_OnClick(object sender, EventArgs e)
        {
            ModManager.ModEasyMode = !ModManager.ModEasyMode;

            modSet((pSprite)sender, ModManager.ModEasyMode);

            if (ModManager.ModHardRock)
            {
                ModManager.ModHardRock = !ModManager.ModHardRock;
                modSet(modHardRock, ModManager.ModHardRock);
            }
        }

        void modHidden_OnClick(object sender, EventArgs e)
        {
            ModManager.ModHidden = !ModManager.ModHidden;

            modSet((pSprite)sender, ModManager.ModHidden);
        }

        /// <summary>
        /// This mirrors modEasyMode_OnClick: EasyMode is turned off and redrawn when HardRock is
        /// toggled while EasyMode is on.
        /// </summary>
        void modHardRock_OnClick(object sender, EventArgs e)
        {
            ModManager.ModHardRock = !ModManager.ModHardRock;

            modSet((pSprite)sender, ModManager.ModHardRock);

            if (ModManager.ModEasyMode)
            {
                ModManager.ModEasyMode = !ModManager.ModEasyMode;
                modSet(modEasy, ModManager.ModEasyMode);
            }
        }

        /// <summary>
        /// This mirrors modNoFail_OnClick: NoFail is turned off and redrawn when SuddenDeath is
        /// toggled while NoFail is on.
        /// </summary>
        void modSuddenDeath_OnClick(object sender, EventArgs e)
        {
            ModManager.ModSuddenDeath = !ModManager.ModSuddenDeath;

            modSet((pSprite)sender, ModManager.ModSuddenDeath);

            if (ModManager.ModNoFail)
            {
                ModManager.ModNoFail = !ModManager.ModNoFail;
                modSet(modNoFail, ModManager.ModNoFail);
            }
        }

        void modDoubleTime_OnClick(object sender, EventArgs e)
        {
            ModManager.ModDoubleTime = !ModManager.ModDoubleTime;
            modSet((pSprite)sender, ModManager.ModDoubleTime);
        }

        void modNoVideo_OnClick(object sender, EventArgs e)
        {
            ModManager.ModNoVideo = !ModManager.ModNoVideo;
            modSet((pSprite)sender, ModManager.ModNoVideo);
        }

        /// <summary>
        /// Stops the logo overlay from taking a second click, moves the two pulsing logo sprites
        /// off screen to (900, 900) so that only the click effect shows, and then starts.
        /// </summary>
        void start_OnClick(object sender, EventArgs e)
        {
            s_Osu2.IsClickable = false;
            s_Osu.CurrentPosition = new Vector2(900, 900);
            s_Osu1.CurrentPosition = new Vector2(900, 900);
            Start();
        }

        /// <summary>
        /// Sets continuePlayback, the flag HoverLoad also sets when the chosen track is already
        /// loaded, before returning to the menu.
        /// </summary>
        void back_OnClick(object sender, EventArgs e)
        {
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuBack);
            GameBase.Instance.ChangeMode(GameStates.Menu);
        }

        /// <summary>
        /// Handles each key press and each key repeat; first is true only for the initial press.
        /// Arrow keys wrap around the list. Escape, Delete and F5 act only on the first press,
        /// Enter and Ctrl+R start play or the roulette, and any other key edits the search text,
        /// which then filters the All view.
        /// </summary>
        void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            if (k == Keys.Up && TreeManager.MenuItems.Count > 0)
            {
                keyCache = 600;
                // Adding the count before subtracting keeps the result non-negative, so the
                // selection wraps: with 10 items, Up from index 0 gives (10 + 0 - 1) % 10 = 9.
                hoverIndex = (TreeManager.MenuItems.Count + hoverIndex - 1) % TreeManager.MenuItems.Count;
                HoverLoad();
            }
            else if (k == Keys.Down && TreeManager.MenuItems.Count > 0)
            {
                keyCache = 600;
                hoverIndex = (hoverIndex + 1) % TreeManager.MenuItems.Count;
                HoverLoad();
            }

            // Escape inside a search clears the query and returns to the sort mode used before it
            // unless that was All. Then the code below closes the panel and, in the All view,
            // shows every entry again. Outside a search, Escape leaves the screen.
            if (k == Keys.Escape && first)
            {
                if (searchMode)
                {
                    searchQuery.Text = "";
                    if (beforeSearch != TreeSortMode.All)
                        LoadTree(beforeSearch);
                    beforeSearch = TreeSortMode.None;
                }
                else
                {
                    GameBase.Instance.ChangeMode(GameStates.Menu);
                    return;
                }
            }
            else if (k == Keys.Enter)
            {
                Start();
                return;
            }
            else if (k == Keys.R && GameBase.keyboard.IsKeyDown(Keys.LeftControl))
            {
                StartRoulette();
                return;
            }
            else if (k == Keys.Delete && first)
            {
                optionDeleteBeatmap(null, null);
                return;
            }
            else if (k == Keys.F5 && first)
            {
                Refresh();
                return;
            }
            else
            {
                // Digit keys are named like "D7", so a two-letter name beginning with D is cut to
                // the digit "7". Letter keys are already a single character.
                string s = k.ToString();
                if (s.Length == 2 && s.StartsWith("D")) s = s.Remove(0, 1);

                // The first typed key replaces the placeholder text instead of being appended to
                // it.
                if (!searchMode)
                    searchQuery.Text = "";

                if (k == Keys.Back && searchQuery.Text.Length > 0) searchQuery.Text = searchQuery.Text.Remove(searchQuery.Text.Length - 1);
                else if (k == Keys.Space) searchQuery.Text += " ";
                else
                {
                    // Any other key whose name is longer than one character, such as the arrows,
                    // adds nothing. The placeholder comes back if the query is empty, and the
                    // method returns before filtering.
                    if (s.Length > 1)
                    {
                        if (searchQuery.Text == "") searchQuery.Text = "type to begin!";
                        return;
                    }

                    if (GameBase.keyboard.IsKeyDown(Keys.LeftShift) || GameBase.keyboard.IsKeyDown(Keys.RightShift))
                        searchQuery.Text += s;
                    else
                        searchQuery.Text += s.ToLowerInvariant();
                }
            }

            // A non-empty query opens the search, records the sort mode once, and switches the
            // tree to All, because the filter below works only on that view.
            if (searchQuery.Text.Length > 0)
            {
                ShowSearch();

                if (beforeSearch == TreeSortMode.None)
                    beforeSearch = TreeManager.CurrentSortMode;

                if (TreeManager.CurrentSortMode != TreeSortMode.All)
                    LoadTree(TreeSortMode.All);

            }
            else
                ResetSearch();

            //Only search all, and do manual search
            int resultCount = 0;
            List<string> targets = new List<string>();
            int matchIndex = -1;

            if (TreeManager.CurrentSortMode == TreeSortMode.All)
            {
                scrollSpeed = 200;

                // In the All view, each beatmap entry whose sort title or creator contains the
                // query, ignoring case, is set to Level 1 and shown. The others get Level 2 and
                // fade out over 50 ms. With no search open, every entry matches. In play
                // selection, entries whose beatmap file is missing are skipped.
                foreach (MenuItem mi in TreeManager.MenuItems)
                {
                    if (mi.Beatmap == null) continue;
                    if (!mi.Beatmap.BeatmapPresent && GameBase.GameState == GameStates.SelectPlay) continue;

                    if (!searchMode || mi.Beatmap.SortTitle.ToLower().Contains(searchQuery.Text.ToLower()) ||
                            mi.Beatmap.Creator.ToLower().Contains(searchQuery.Text.ToLower()))
                    {
                        mi.Level = 1;
                        resultCount++;
                        // Matches are also counted by distinct title plus creator, so that several
                        // difficulties of one song count as a single target.
                        string s = mi.Beatmap.SortTitle + mi.Beatmap.Creator;
                        if (!targets.Contains(s))
                            targets.Add(s);
                        if (matchIndex == -1)
                            matchIndex = TreeManager.MenuItems.IndexOf(mi);

                        mi.Show();
                    }
                    else
                    {
                        mi.Level = 2;
                        mi.Hidden = true;
                        mi.SpriteCollection.ForEach(delegate(pSprite p)
                        {
                            p.FadeOut(50);
                        });
                    }
                }
            }
            if (searchMode)
            {
                if (resultCount > 0)
                    searchInfo.Text = resultCount.ToString() + " match" + (resultCount > 1 ? "es" : "") + " found!";
                else
                    searchInfo.Text = "No matches found. Hit 'esc' to reset.";
            }

            // When every match belongs to one song, the selection jumps to its first match. For
            // example, typing a title that matches three difficulties of one set reports "3
            // matches found!" and selects the first of them.
            if (targets.Count == 1 && hoverIndex != matchIndex)
            {
                hoverIndex = matchIndex;
                HoverLoad();
            }
        }

        /// <summary>
        /// The roulette only starts if the tree has a root or a present, visible beatmap. A new
        /// start resets the speed, disables the start button, and begins from a random index below
        /// MenuItems.Count - 1. Update then drives the steps.
        /// </summary>
        private void StartRoulette()
        {
            if (!TreeManager.MenuItems.Exists(delegate(MenuItem m) { return m.Level == 0 || (m.Beatmap.BeatmapPresent && !m.Hidden); }))
                return;

            if (rouletteActive)
                rouletteSpeed = 0.0001f;

            rouletteActive = true;
            s_Osu2.IsClickable = false;
            hoverIndex = GameBase.random.Next(0, TreeManager.MenuItems.Count - 1);
        }

        /// <summary>
        /// Static so it can be called from outside this instance. It sets forceRefresh, records the
        /// current state, sets GameState to Menu, and then asks GameBase to change back to the
        /// recorded state. When the screen is built again, its constructor reprocesses the
        /// beatmaps.
        /// </summary>
        internal static void Refresh()
        {
            forceRefresh = true;
            GameStates gs = GameBase.GameState;
            GameBase.GameState = GameStates.Menu;
            GameBase.Instance.ChangeMode(gs);
        }

        /// <summary>
        /// Runs when an online fetch finishes. It only raises the flag and detaches itself; Update
        /// draws the scores on the next frame.
        /// </summary>
        void Current_OnGotOnlineScores(object sender)
        {
            OnlineScoresPending = true;
            BeatmapManager.Current.OnGotOnlineScores -= Current_OnGotOnlineScores;
        }

        /// <summary>
        /// Removes the static event handlers the constructor added, saves the score mode choice,
        /// and unloads the embedded content. The sprite manager is checked for null because an
        /// early exit in the constructor never creates it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            GameBase.OnKeyRepeat -= GameBase_OnKeyRepeat;
            GameBase.OnMouseWheelDown -= GameBase_OnMouseWheelDown;
            GameBase.OnMouseWheelUp -= GameBase_OnMouseWheelUp;
            GameBase.OnClick -= GameBase_OnClick;

            ConfigManager.sOnlineDefault = OnlineScoreDisplay;
            if (BeatmapManager.Current != null)
                BeatmapManager.Current.OnGotOnlineScores -= Current_OnGotOnlineScores;

            content.Unload();
            if(spriteManager != null)
                    spriteManager.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Tree sprites share this handler and act on hoverIndex, which Update set from the
        /// pointer, rather than on the sender. A root opens or closes its group. A beatmap that is
        /// not yet loaded only has hoverTime set to 3000, so Update loads it on the next frame, and
        /// a click on the loaded beatmap starts it.
        /// </summary>
        void pb_OnClick(object sender, EventArgs e)
        {
            if (hoverIndex < 0) return;

            if (TreeManager.MenuItems[hoverIndex].Level == 0)
            {
                HoverLoad();
                return;
            }

            if ((hoverTime < 2000 && !hoverLoaded) || hoverIndex != hoverLastLoaded1)
            {
                hoverTime = 3000;
                return;
            }

            Start();
        }

        /// <summary>
        /// Does nothing without a current beatmap or while the roulette runs. Otherwise it plays
        /// the hit sound and moves from edit selection to the editor, or from play selection to
        /// play; any other state only hears the sound.
        /// </summary>
        private void Start()
        {
            if (BeatmapManager.Current == null || rouletteActive) return;
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);

            switch (GameBase.GameState)
            {
                #region SelectEdit
                case GameStates.SelectEdit:
                    GameBase.Instance.ChangeMode(GameStates.Edit);
                    break;
                #endregion

                #region SelectPlay
                case GameStates.SelectPlay:
                    GameBase.Instance.ChangeMode(GameStates.Play);
                    break;
                #endregion

            }
        }

        /// <summary>
        /// Runs each frame. It keeps the preview playing, ends the key debounce, syncs the avatar
        /// and drives the roulette. It then computes the scroll position and places every tree
        /// sprite: the hovered entry gets extra space, beatmaps outside the current group collapse
        /// into one line, and entries curve right away from the vertical centre. Finally it loads a
        /// beatmap hovered for over a second.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            if (Exiting)
                return;

            #region Audio
            // When playback has stopped and no screen fade is running, the preview is reloaded for
            // the current beatmap, with the first available beatmap chosen if there is none.
            if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped && BeatmapManager.BeatmapAvailable.Count > 0 && GameBase.FadeState == GameBase.FadeStates.Idle)
            {
                if (BeatmapManager.Current == null)
                    BeatmapManager.Current = BeatmapManager.BeatmapAvailable[0];

                AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, true);
            }
            #endregion

            if (keyCache > 0)
            {
                // At 16 per frame the 600 set by an arrow key runs out after 38 Updates (600 / 16
                // = 37.5). The full HoverLoad then runs once for wherever the keys left the
                // selection.
                keyCache = Math.Max(0, keyCache - 16);
                if (keyCache == 0)
                    HoverLoad();
            }

            // ScoreManager can change its avatar sprite at any time, so each frame compares it
            // with the one shown, removes the old one and places the new one at (300, 419).
            if (avatar != ScoreManager.AvatarSprite)
            {
                spriteManager.Remove(avatar);
                avatar = ScoreManager.AvatarSprite;

                if (avatar != null)
                {
                    avatar.CurrentPosition = new Vector2(300, 419);
                    avatar.Depth = 0.99f;
                    spriteManager.Add(avatar);
                }
            }

            if (rouletteActive)
            {
                // The counter is compared before it increments, so a step happens once more frames
                // have passed than rouletteSpeed allows. Steps are taken only while some entry can
                // be landed on.
                if (rouletteCurrent++ > rouletteSpeed && TreeManager.MenuItems.Exists(delegate(MenuItem m) { return m.Level == 0 || (m.Beatmap.BeatmapPresent && !m.Hidden); }))
                {
                    // This moves forward, wrapping around, to the next entry that is a root or a
                    // present and visible beatmap.
                    do
                    {
                        hoverIndex = (hoverIndex + 1) % TreeManager.MenuItems.Count;
                    } while (TreeManager.MenuItems[hoverIndex].Level != 0 &&
                        (!TreeManager.MenuItems[hoverIndex].Beatmap.BeatmapPresent || TreeManager.MenuItems[hoverIndex].Hidden));
                    if (AudioEngine.Time != AudioEngine.TimeLastFrame)
                        AudioEngine.PlaySample(AudioEngine.s_MenuClick, (int)((Math.Min(50.0F, rouletteSpeed + 20.0F) / 50.0F) * AudioEngine.VolumeEffect), 0);
                    rouletteCurrent = 0;
                    rouletteSpeed *= 1.4F;
                    scrollSpeed = 200;
                    // The delay starts at 0.0001 and grows by 1.4 times per step, while the stop
                    // threshold is drawn from 20 to 49 each time. 0.0001 x 1.4^36 is about 18 and
                    // 0.0001 x 1.4^39 is about 50, so the wheel stops after 37, 38 or 39 steps.
                    if (rouletteSpeed > GameBase.random.Next(20, 50))
                    {
                        rouletteActive = false;
                        s_Osu2.IsClickable = true;
                        rouletteSpeed = 0.0001f;
                    }
                    HoverLoad();

                    // If the roulette stops on a group root, it steps once more so that the choice
                    // lands on an entry after the root.
                    if (!rouletteActive && currentLevel == 0)
                    {
                        hoverIndex = (hoverIndex + 1) % TreeManager.MenuItems.Count;
                        HoverLoad();
                    }
                }
            }

            if (OnlineScoresPending)
                ShowScores();

            if (PlayMode)
            {
                if (ModManager.ScoreMultiplier() != 1.0d)
                    modMultiplier.FadeIn(100);
                else
                    modMultiplier.FadeOut(100);
                modMultiplier.Text = string.Format("Multiplier: {0:0.00}x", ModManager.ScoreMultiplier());
            }

            string hoverTitle = "";
            if (BeatmapManager.Current != null)
                hoverTitle = BeatmapManager.Current.GroupTitle;

            // Each visible entry takes 40 pixels, so diff is the height of the whole list. For
            // example, 10 visible entries give 400, and a progress of 0.5 moves every entry up by
            // 200.
            int list_count = TreeManager.VisibleCount;
            int diff = (40) * list_count;

            // While the pointer is in the list area and not over the start button, its height
            // controls the scroll. The top 70 and bottom 80 layout units are clamped away. With
            // WindowRatio 1 and a 480-pixel window, the usable range is 330, so y 235 gives 165 /
            // 330 = 0.5.
            if (selectionValidArea.Contains(new Point((int)(GameBase.MousePoint.X / GameBase.WindowRatio), (int)(GameBase.MousePoint.Y / GameBase.WindowRatio))) &&
                !s_Osu2.Hovering && !rouletteActive)
                progress = MathHelper.Clamp((GameBase.MousePosition.Y) - 70 * GameBase.WindowRatio, 0, (GameBase.WindowHeight - 150 * GameBase.WindowRatio))
                    / (GameBase.WindowHeight - 150 * GameBase.WindowRatio);
            else
                progress = hoverProgress;

            bool leafDown = false;
            int leaf_count = 0;
            string last_groupname = "";
            int leaf = 0;
            bool on_currentLevel0 = false;
            bool hovering_currentLevel0 = false;

            int group_offset = 0;

            // The value is truncated to an integer each frame: outside the area, 200 / 0.98
            // becomes 204 and keeps growing until it reaches 800; inside, it shrinks by 2% per
            // frame back down to 200.
            if (!selectionValidArea.Contains(new Point((int)(GameBase.MousePoint.X / GameBase.WindowRatio), (int)(GameBase.MousePoint.Y / GameBase.WindowRatio))))
            {
                if (scrollSpeed < 800)
                    scrollSpeed = (int)(scrollSpeed / .98);
            }
            else if (scrollSpeed > 200)
                scrollSpeed = (int)(scrollSpeed * .98);

            hoverActualCount = -1;

            // While the popup is open the tree is frozen, and hoverActualCount stays at -1.
            if (popupMenuActive)
                return;

            for (int i = 0; i < TreeManager.MenuItems.Count; i++)
            {
                if (TreeManager.MenuItems[i].SpriteCollection.Count == 0)
                    continue;

                MenuItem mi = TreeManager.MenuItems[i];
                
                List<pSprite> spriteCollection =  TreeManager.MenuItems[i].SpriteCollection;
                // For a tree entry, sprite 0 is the background bar, which decides hovering and
                // scaling, and sprite 1 is the title text. HoverLoad also colours sprite 2.
                pSprite li = TreeManager.MenuItems[i].SpriteCollection[0];
                pSprite text = TreeManager.MenuItems[i].SpriteCollection[1];

                // on_currentLevel0 records whether the most recent root above this entry is
                // collapsed. Only entries under an open root, or with no root before them, take
                // part in the grouping below.
                if (mi.Level == 0)
                    on_currentLevel0 = mi.ChildrenHidden;

                int target_x = 0;
                int diff_x = 0;

                // The name target_x is misleading: it is a vertical push. Entries after the
                // hovered one move down 80 pixels, and the hovered one itself moves down 40, which
                // leaves room for it to stand out.
                if (leafDown)
                    target_x = 80;

                if (!mi.Hidden) leaf_count++;

                // leaf records the position of the open root, or below of the first entry of the
                // current beatmap's group. Dividing it by leaf_count gives hoverProgress.
                if (mi.Level == 0 && !mi.ChildrenHidden) leaf = leaf_count;

                // Only Level 1 beatmap entries are grouped, so search misses at Level 2 are left
                // alone. Entries in the current beatmap's group are pulled 40 pixels left and show
                // their full titles. In other groups, the first entry shows the sort title for the
                // set and later entries are hidden.
                if (mi.Beatmap != null && !on_currentLevel0 && mi.Level == 1)
                {
                    hovering_currentLevel0 = mi.Beatmap.GroupTitle == hoverTitle;
                    if (hovering_currentLevel0)
                    {
                        diff_x -= 40;
                        group_offset = 0;
                    }

                    bool start_of_group = mi.Beatmap.GroupTitle != last_groupname;
                    if (start_of_group && hovering_currentLevel0) leaf = leaf_count;

                    if (start_of_group)
                    {
                        last_groupname = mi.Beatmap.GroupTitle;
                        group_offset = 0;
                        mi.Hidden = false;
                    }
                    else group_offset += 3;

                    if (start_of_group && !hovering_currentLevel0 &&
                        i < TreeManager.MenuItems.Count - 1 &&
                        TreeManager.MenuItems[i + 1].Beatmap != null &&
                        TreeManager.MenuItems[i + 1].Beatmap.GroupTitle == last_groupname)
                        text.Text = mi.Beatmap.SortTitle;
                    else if (hovering_currentLevel0)
                        text.Text = mi.Beatmap.DisplayTitle;

                    if (!hovering_currentLevel0)
                    {
                        if (group_offset > 0 && !mi.Hidden)
                        {
                            mi.Hidden = true;
                            for (int k = 0; k < spriteCollection.Count; k++)
                                spriteCollection[k].FadeOut(firstMove ? 0 : 400);
                        }
                        else if (start_of_group && i < TreeManager.MenuItems.Count - 1
                            && TreeManager.MenuItems[i + 1].Beatmap != null
                            && TreeManager.MenuItems[i + 1].Beatmap.GroupTitle == last_groupname
                            && mi.Hidden)
                        {
                            mi.Hidden = false;
                            for (int k = 3; k < spriteCollection.Count; k++)
                                spriteCollection[k].FadeOut(firstMove ? 0 : 400);

                            text.Text = mi.Beatmap.SortTitle;
                        }
                    }
                    else if (mi.Hidden)
                    {
                        mi.Hidden = false;
                        for (int k = 0; k < spriteCollection.Count; k++)
                            spriteCollection[k].FadeIn(400);
                        text.Text = mi.Beatmap.DisplayTitle;
                    }
                }

                // The pointer counts only over a visible entry and not during the roulette. The
                // time spent on the selected entry adds up in hoverTime and resets when the
                // pointer is on another.
                if (li.Hovering && !mi.Hidden && !rouletteActive)
                {
                    hoverActualCount = leaf_count;

                    if (hoverIndex == i)
                        hoverTime += gameTime.ElapsedGameTime.TotalMilliseconds;
                    else
                        hoverTime = 0;

                    if (hoverIndex != i)
                    {
                        // Once the change counter passes 5, the selection follows the pointer and
                        // a click sound plays if the window is active.
                        if (hoverChangeDelay++ > 5)
                        {
                            hoverIndex = i;
                            hoverChangeDelay = 0;
                            if (GameBase.ActualIsActive) AudioEngine.PlaySample(AudioEngine.s_MenuClick);
                        }
                    }
                    else
                        hoverChangeDelay = 0;

                    leafDown = true;
                    target_x = 40;
                    diff_x -= 100;
                }

                // Each sprite's TagNumeric is a percentage offset from the background bar's scale;
                // for example, with TagNumeric 20 and the bar at 1.0, the sprite's scale is 1.2.
                TreeManager.MenuItems[i].SpriteCollection.ForEach(delegate(pSprite px)
                    {
                        px.CurrentScale = li.CurrentScale * (100 + px.TagNumeric) / 100;
                    });

                // The base line is y 200, each visible entry adds 40, and the scroll subtracts
                // diff times progress. The x position adds 50 pixels per level and bends entries
                // right by up to 50 pixels as they move away from the middle of the screen. For
                // example, a Level 1 entry at y 480 with no other offsets sits at 300 + 50 + 50 =
                // 400.
                float target_y = 200 + target_x + (leaf_count) * 40 - (diff) * progress;
                float target_single_x = 300 + diff_x + group_offset + mi.Level * 50 + MathHelper.Clamp((float)(Math.Abs(target_y / 480F - .5F) * 100F), 0F, 200F);

                Vector2 target_position = new Vector2(target_single_x, target_y);

                foreach (pSprite pss in spriteCollection)
                {
                    if (target_position == pss.CurrentPosition) continue;

                    // Right after LoadTree, visible sprites jump to their target and fade in while
                    // hidden ones turn transparent. Later frames tween them toward their targets,
                    // using half the elapsed milliseconds and scrollSpeed.
                    if (firstMove)
                    {
                        if (mi.Hidden)
                            pss.CurrentColour = Color.TransparentWhite;
                        else
                        {
                            pss.CurrentPosition = target_position;
                            pss.FadeInFromZero(200);
                        }
                    }
                    else
                        pss.CurrentPosition = spriteManager.tweenValues(pss.CurrentPosition, target_position, (int)gameTime.ElapsedGameTime.TotalMilliseconds / 2, 0, scrollSpeed, EasingTypes.In);
                }

                // Each frame in which audio time has advanced, the entry of the current beatmap
                // gives off one star. The star starts at x 650 within 20 pixels of the entry's
                // height and moves 140 to 999 pixels left over one second, doubling in size and
                // fading out while it turns from one random angle to another.
                if (mi.Beatmap != null && mi.Beatmap == BeatmapManager.Current &&
                    AudioEngine.Time != AudioEngine.TimeLastFrame &&
                    (TreeManager.CurrentSortMode != TreeSortMode.All || !mi.Hidden))
                {
                    pSprite starSprite = new pSprite(SkinManager.Load("star2"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                        Vector2.Zero, 0.05F, false, Color.White);
                    starSprite.CurrentScale = .8F;
                    Transformation t = new Transformation(TransformationType.Scale, 1, 2, GameBase.Time, GameBase.Time + 1000);
                    t.Type |= TransformationType.Movement | TransformationType.Fade | TransformationType.Rotation;
                    t.StartPosition = new Vector2(650, spriteCollection[0].CurrentPosition.Y + GameBase.random.Next(-20, 20));
                    t.EndPosition = t.StartPosition - new Vector2(GameBase.random.Next(140, 1000), 0);
                    t.StartAlpha = 1;
                    t.EndAlpha = 0;
                    t.StartRotation = (float)(GameBase.random.NextDouble() * 4.0 - 2.0);
                    t.EndRotation = (float)(GameBase.random.NextDouble() * 4.0 - 2.0);
                    t.Easing = EasingTypes.In;
                    starSprite.Transformations.Add(t);
                    spriteManager.Add(starSprite);
                }
            }
            if (leaf_count > 0)
                hoverProgress = (leaf / (float)leaf_count);
            else
                hoverProgress = 0;

            // After more than a second on a beatmap entry that is not loaded yet, HoverLoad is
            // called once, and hoverLoaded stops it repeating. Once that condition no longer
            // holds, the flag is cleared.
            if (hoverTime > 1000 && hoverIndex != hoverLastLoaded1 && TreeManager.MenuItems[hoverIndex].Level == 1 && GameBase.ActualIsActive)
            {
                if (!hoverLoaded) HoverLoad();
            }
            else
                hoverLoaded = false;

            hoverCurrent = hoverIndex == hoverLastLoaded1;
            firstMove = false;
            

            base.Update(gameTime);
        }

        /// <summary>
        /// Acts on the entry at hoverIndex. If the entry is a beatmap inside a collapsed group,
        /// that group is opened first by a recursive call. A root is opened or closed and then the
        /// method returns. A beatmap becomes current: its details are shown, its preview plays, the
        /// scores update and its entry is highlighted. With hoverIndex -1, only the current
        /// beatmap's details and scores are refreshed.
        /// </summary>
        internal void HoverLoad()
        {
            if (hoverIndex >= 0)
            {
                currentLevel = TreeManager.MenuItems[hoverIndex].Level;

                if (currentLevel > 0 && TreeManager.MenuItems[hoverIndex].Parent != null &&
                    TreeManager.MenuItems[hoverIndex].Parent.ChildrenHidden)
                {
                    int oldIndex = hoverIndex;
                    hoverIndex = TreeManager.MenuItems.LastIndexOf(TreeManager.MenuItems[hoverIndex].Parent);
                    HoverLoad();
                    hoverIndex = oldIndex;
                }


                // Opening a root collapses every group and expands this one, so only one group is
                // open at a time. It also moves the highlight from the previously opened root and
                // records this root as openLevel.
                if (TreeManager.MenuItems[hoverIndex].Children.Count > 0)
                {
                    if (TreeManager.MenuItems[hoverIndex].ChildrenHidden)
                    {
                        TreeManager.MenuItems[hoverIndex].SpriteCollection[0].FadeColour(MenuItem.colourRootActive, 200);
                        TreeManager.MenuItems[hoverIndex].SpriteCollection[1].StartColour = Color.Black;
                        if (hoverLastLoaded0 >= 0)
                        {
                            TreeManager.MenuItems[hoverLastLoaded0].SpriteCollection[0].FadeColour(MenuItem.colourRootInactive, 200);
                            TreeManager.MenuItems[hoverLastLoaded0].SpriteCollection[1].StartColour = Color.White;
                        }

                        hoverLastLoaded0 = hoverIndex;

                        foreach (MenuItem p in TreeManager.MenuItems)
                            p.HideChildren();

                        TreeManager.MenuItems[hoverIndex].ShowChildren();
                        openLevel = hoverIndex;
                    }
                    else
                    {
                        TreeManager.MenuItems[hoverIndex].HideChildren();
                        TreeManager.MenuItems[hoverLastLoaded0].SpriteCollection[0].FadeColour(MenuItem.colourRootInactive, 200);
                        TreeManager.MenuItems[hoverLastLoaded0].SpriteCollection[1].StartColour = Color.White;
                        hoverLastLoaded0 = -1;

                    }
                    return;
                }
                else if (TreeManager.MenuItems[hoverIndex].Beatmap == null)
                    return;

                hoverLoaded = true;
            }

            // From here on the method works on a beatmap, not a group. The online score handler is
            // detached from the outgoing beatmap. If a result for it was pending, the flag is
            // cleared and another fetch is started without the handler, so that result does not
            // set the flag again.
            ScorePage = 0;

            if (BeatmapManager.Current != null)
                BeatmapManager.Current.OnGotOnlineScores -= Current_OnGotOnlineScores;

            if (BeatmapManager.Current != null && OnlineScoresPending)
            {
                OnlineScoresPending = false;
                BeatmapManager.Current.GetOnlineScores();
                BeatmapManager.Current.OnGotOnlineScores -= Current_OnGotOnlineScores;
            }

            if (hoverIndex >= 0)
                BeatmapManager.Current = TreeManager.MenuItems[hoverIndex].Beatmap;
            
            // TotalLength is in milliseconds; for example, 215000 gives 3 minutes and 35 seconds,
            // shown as "03:35".
            int minutes = BeatmapManager.Current.TotalLength / 60000;
            int seconds = (BeatmapManager.Current.TotalLength % 60000) / 1000;

            details.Text = BeatmapManager.Current.DisplayTitle;
            details3.Text = string.Format("Length: {0:00}:{1:00}  BPM: {2:0} Hits: {3}", minutes, seconds, BeatmapManager.Current.BeatsPerMinute, BeatmapManager.Current.ObjectCount);

            if (BeatmapManager.Current.Creator.Length > 0)
                details2.Text = string.Format("Beatmap by {0}", BeatmapManager.Current.Creator);
            else
                details2.Text = "";
            
            // During the roulette or an arrow-key burst, only the text changes. After that, the
            // audio preview, the fade-in of the details, the scoreboard and a white flash over the
            // whole window follow.
            if (!rouletteActive && keyCache == 0)
            {
                // After the first selection, choosing another beatmap that uses the audio file
                // already loaded sets continuePlayback before the preview is loaded again.
                if (BeatmapManager.Current.AudioFilename == AudioEngine.audioFilename && !FirstSelection)
                    AudioEngine.continuePlayback = true;

                FirstSelection = false;

                AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, true);
                details.FadeInFromZero(400);
                details2.FadeInFromZero(400);
                details3.FadeInFromZero(400);

                ShowScores();

                pSprite whiteFlash = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1.0F, false, new Color(255, 255, 255, 120));
                whiteFlash.UseVectorScale = true;
                whiteFlash.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight);
                whiteFlash.FadeOut(500);

                spriteManager.Add(whiteFlash);
            }

            if (hoverLastLoaded1 != hoverIndex)
            {
                // The colour to restore later is the end colour of any running fade on the
                // background bar, or its start colour when none is running, so that a highlight
                // caught in mid-fade does not save a colour partway through.
                Transformation t = TreeManager.MenuItems[hoverIndex].SpriteCollection[0].Transformations.Find(delegate(Transformation t2) { return (t2.Type & TransformationType.Fade) > 0; });
                Color lastUsedColour = TreeManager.MenuItems[hoverIndex].SpriteCollection[0].StartColour;
                if (t != null) lastUsedColour = t.EndColour;

                // During the roulette the highlight is set at once, since the steps come faster
                // than a 200 ms fade.
                if (rouletteActive)
                    TreeManager.MenuItems[hoverIndex].SpriteCollection[0].StartColour = new Color(245, 245, 245, 200);
                else
                    TreeManager.MenuItems[hoverIndex].SpriteCollection[0].FadeColour(new Color(245, 245, 245, 200), 200);
                TreeManager.MenuItems[hoverIndex].SpriteCollection[1].StartColour = Color.Black;
                TreeManager.MenuItems[hoverIndex].SpriteCollection[2].StartColour = Color.Black;

                if (hoverLastLoaded1 >= 0)
                {
                    TreeManager.MenuItems[hoverLastLoaded1].SpriteCollection[0].FadeColour(hoverLastColour1, 200);
                    TreeManager.MenuItems[hoverLastLoaded1].SpriteCollection[1].StartColour = Color.White;
                    TreeManager.MenuItems[hoverLastLoaded1].SpriteCollection[2].StartColour = Color.White;
                }

                hoverLastLoaded1 = hoverIndex;
                hoverLastColour1 = lastUsedColour;
            }
        }

        /// <summary>
        /// Only for the online view when no result is pending. It shows "Loading..", starts the
        /// fetch, and removes the handler before adding it again, so that repeated refreshes leave
        /// a single subscription.
        /// </summary>
        private void RefreshScores()
        {
            if (!OnlineScoresPending && OnlineScoreDisplay)
            {
                rankingDetails.Text = "Loading..";
                BeatmapManager.Current.GetOnlineScores();
                BeatmapManager.Current.OnGotOnlineScores -= Current_OnGotOnlineScores;
                BeatmapManager.Current.OnGotOnlineScores += Current_OnGotOnlineScores;
            }
        }

        /// <summary>
        /// Moves back a page unless the first page is shown.
        /// </summary>
        private void PrevPage()
        {
            if (ScorePage > 0)
            {
                ScorePage--;
                ShowScores();
            }
        }

        /// <summary>
        /// With six scores per page, this moves forward only while the next page would start inside
        /// the list. For example, with 13 online scores, page 1 moves to page 2 because 12 &lt; 13,
        /// and page 2 stays because 18 &lt; 13 is false.
        /// </summary>
        private void NextPage()
        {
            if ((ScorePage + 1) * 6 < BeatmapManager.Current.OnlineScores.Count)
            {
                ScorePage++;
                ShowScores();
            }
        }

        /// <summary>
        /// Rebuilds the scoreboard in play selection. Online with no scores yet, it starts a fetch
        /// and returns, and the callback shows the scores later. Otherwise it sets the page
        /// controls, then adds a title, a detail line, a rank badge and a clickable background for
        /// each of up to six scores. Each row is 45 pixels lower, slides in from 200 pixels left
        /// and starts 50 ms after the row before.
        /// </summary>
        private void ShowScores()
        {
            if (BeatmapManager.Current == null || !PlayMode) return;

            ClearScores();
            List<Score> sl;
            string pages = "";
            if (OnlineScoreDisplay)
            {
                rankingModeButton.Text = "Online Ranking";
                // The page count is the number of scores divided by six and rounded up, so 13
                // scores show "Page 1/3"; with no scores the page label is empty.
                if (Math.Ceiling(BeatmapManager.Current.OnlineScores.Count / 6D) > 0)
                    pages = string.Format("Page {0}/{1}", ScorePage + 1, Math.Ceiling(BeatmapManager.Current.OnlineScores.Count / 6D));

                if (!OnlineScoresPending && BeatmapManager.Current.OnlineScores.Count == 0)
                {
                    RefreshScores();
                    return;
                }


                sl = BeatmapManager.Current.OnlineScores;
                BeatmapManager.Current.OnGotOnlineScores -= Current_OnGotOnlineScores;
                OnlineScoresPending = false;
            }
            else
            {
                rankingModeButton.Text = "Local Ranking";
                pages = "Click the globe icon to go online!";
                sl = BeatmapManager.Current.Scores;
                OnlineScoresPending = false;
            }

            if (ScorePage > 0 && OnlineScoreDisplay)
            {
                rankPrev.IsClickable = true;
                rankPrev.Transformations.Clear();
                rankPrev.Transformations.Add(new Transformation(TransformationType.Fade, rankPrev.CurrentColour.A / 255.0f, 0.6F, GameBase.Time, GameBase.Time + 300));
            }
            else
            {
                rankPrev.IsClickable = false;
                rankPrev.Transformations.Clear();
                rankPrev.FadeOut(300);
            }

            // Next is offered while a later page exists; with 13 scores that holds on pages 0 and
            // 1.
            if (ScorePage < Math.Ceiling(BeatmapManager.Current.OnlineScores.Count / 6D) - 1 && OnlineScoreDisplay)
            {
                rankNext.IsClickable = true;
                rankNext.Transformations.Clear();
                rankNext.Transformations.Add(new Transformation(TransformationType.Fade, rankNext.CurrentColour.A / 255.0f, 0.6F, GameBase.Time, GameBase.Time + 300));
            }
            else
            {
                rankNext.IsClickable = false;
                rankNext.FadeOut(300);
            }

            if (OnlineScoreDisplay)
            {
                rankRefresh.IsClickable = true;
                rankRefresh.Transformations.Clear();
                rankRefresh.Transformations.Add(new Transformation(TransformationType.Fade, rankRefresh.CurrentColour.A / 255.0f, 0.6F, GameBase.Time, GameBase.Time + 300));
            }
            else
            {
                rankRefresh.IsClickable = false;
                rankRefresh.FadeOut(300);
            }

            int i = 1;
            int startY = 110;

            if (sl != null && sl.Count > 0)
            {
                Vector2 transformationMotion = new Vector2(200, 0);

                // The rank number continues across pages, so the third row of page 1 shows #9 (1 x
                // 6 + 3), and the score is padded to eight digits, so 1234567 is shown as
                // 01234567.
                for (int j = ScorePage * 6; j < Math.Min(ScorePage * 6 + 6, sl.Count); j++)
                {
                    int startTime = i * 50 + GameBase.Time;

                    Score s = sl[j];

                    // This fade is shared by every sprite of the row, so the whole row appears
                    // together.
                    Transformation t = new Transformation(TransformationType.Fade, 0, 1, startTime, startTime + 200);

                    string title = String.Format("#{0} {1}", (ScorePage * 6) + i++, s.playerName);
                    string sub = String.Format("Score: {0:00000000} Combo: {1}", s.totalScore, s.maxCombo);

                    pSprite line = new pSprite(GameBase.NormalFont, title, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(30, startY),
                        0.4f, true, Color.White);

                    Transformation move = new Transformation(line.StartPosition - transformationMotion, line.StartPosition, startTime, startTime + 230);
                    move.Easing = EasingTypes.In;
                    line.Transformations.Add(move);

                    line.CurrentScale = 1.6f;

                    line.Transformations.Add(t);
                    scoreList.Add(line);

                    line = new pSprite(GameBase.NormalFont, sub, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(30, 20 + startY),
                        0.4f, true, Color.White);

                    move = new Transformation(line.StartPosition - transformationMotion, line.StartPosition, startTime, startTime + 230);
                    move.Easing = EasingTypes.In;
                    line.Transformations.Add(move);

                    line.CurrentScale = 1.6f;

                    line.Transformations.Add(t);
                    scoreList.Add(line);

                    try
                    {
                        // The S and XH ranks are drawn as two overlapping copies 4 pixels apart,
                        // with XH using the "ranking-SH" texture. Other ranks use one texture
                        // named after the enum value. Any exception while loading a badge is
                        // caught, and the row is shown without it.
                        if(s.ranking == Rankings.S || s.ranking == Rankings.XH)
                        {
                            string ranking = "ranking-" + (s.ranking == Rankings.S ? "S" : "SH");
                            line = new pSprite(content.Load<Texture2D>(ranking), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(13, 25 + startY),
                                0.3f, true, Color.White);
                            line.CurrentScale = 0.1F;

                            move = new Transformation(line.StartPosition - transformationMotion, line.StartPosition, startTime, startTime + 230);
                            move.Easing = EasingTypes.In;
                            line.Transformations.Add(move);

                            line.Transformations.Add(t);
                            scoreList.Add(line);

                            line = new pSprite(content.Load<Texture2D>(ranking), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(17, 25 + startY),
                                0.31f, true, Color.White);

                            move = new Transformation(line.StartPosition - transformationMotion, line.StartPosition, startTime, startTime + 230);
                            move.Easing = EasingTypes.In;
                            line.Transformations.Add(move);
                            line.CurrentScale = 0.1F;

                            line.Transformations.Add(t);
                            scoreList.Add(line);
                        }
                        else
                        {
                            line = new pSprite(content.Load<Texture2D>("ranking-" + s.ranking.ToString()), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(15, 25 + startY),
                                0.3f, true, Color.White);

                            move = new Transformation(line.StartPosition - transformationMotion, line.StartPosition, startTime, startTime + 230);
                            move.Easing = EasingTypes.In;
                            line.Transformations.Add(move);
                            line.CurrentScale = 0.1F;

                            line.Transformations.Add(t);
                            scoreList.Add(line);
                        }
                    }
                    catch (Exception)
                    { }

                    // The background bar carries the Score as its tag, which score_OnClick reads
                    // back to start its replay. Its tooltip lists the date, hit counts, accuracy
                    // as a percentage (0.9876 is shown as 98.76%) and the mods.
                    line = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game, new Vector2(-15, 25 + startY),
                        0.1F, true, new Color(0, 0, 0, 25), s);
                    line.ToolTip = String.Format("Achieved on {0}\n300:{1} 100:{2} 50:{3} Miss:{4}\nAccuracy:{5:0.00}%\nMods:{6}", s.date, s.count300, s.count100, s.count50, s.countMiss, s.accuracy * 100, ModManager.Format(s.enabledMods));

                    move = new Transformation(line.StartPosition - transformationMotion, line.StartPosition, startTime, startTime + 230);
                    move.Easing = EasingTypes.In;
                    
                    line.Transformations.Add(move);
                    line.OnClick += new EventHandler(score_OnClick);

                    line.CurrentScale = 0.75f;
                    line.IsClickable = true;
                    line.HoverEffect = new Transformation(TransformationType.Fade, 0.1f, 1, 0, 200);

                    scoreList.Add(line);

                    startY += 45;
                }
            }
            else
            {
                // With no scores, a placeholder fades in and drops 30 pixels. In the online view
                // its image depends on the beatmap's status; when an update is available it
                // becomes a clickable button with a pulsing copy behind it.
                checkButton = new pSprite(content.Load<Texture2D>("selection-norecords"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(118, startY + 60),
                    0.1F, true, Color.TransparentWhite);
                checkButton.FadeIn(400);
                checkButton.MoveTo(checkButton.CurrentPosition + new Vector2(0, 30), 400, EasingTypes.In);

                if (OnlineScoreDisplay)
                {
                    switch (BeatmapManager.Current.Status)
                    {
                        case Status.NotSubmitted:
                            checkButton.Texture = content.Load<Texture2D>("selection-notsubmitted");
                            break;
                        case Status.Pending:
                            checkButton.Texture = content.Load<Texture2D>("selection-notranked");
                            break;
                        case Status.UpdateAvailable:
                            checkButton.Texture = content.Load<Texture2D>("selection-update");
                            checkButton.OnClick += new EventHandler(checkBeatmapUpdates_OnClick);
                            checkButton.HoverEffect = new Transformation(Color.White, Color.LimeGreen, 0, 200);
                            checkButton.IsClickable = true;

                            pSprite mra = new pSprite(content.Load<Texture2D>("selection-update"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(118, startY + 90),
                                0.11F, true, Color.TransparentWhite);
                            // The pulsing copy first holds at zero alpha for 400 ms and then
                            // repeats a one-second grow from 1x to 2x while fading from full to
                            // zero. The button's Tag points to it so that the update handler can
                            // reverse its first transformation.
                            mra.Transformations.Add(new Transformation(TransformationType.Fade, 0, 0, GameBase.Time, GameBase.Time + 400));

                            Transformation t = new Transformation(TransformationType.Fade | TransformationType.Scale, 1.0F, 2.0F, GameBase.Time + 400, GameBase.Time + 1400);
                            checkButton.Tag = mra;
                            t.StartAlpha = 1;
                            t.EndAlpha = 0;
                            t.Loop = true;
                            t.Easing = EasingTypes.In;

                            scoreList.Add(mra);

                            mra.Transformations.Add(t);

                            break;
                        case Status.Ranked:
                            checkButton.Texture = content.Load<Texture2D>("selection-norecords");
                            break;
                    }
                }

                scoreList.Add(checkButton);
            }

            rankingDetails.Text = pages;

            spriteManager.Add(scoreList.ToArray());
        }

        /// <summary>
        /// Old scoreboard sprites cannot be clicked or hovered any more, drop slightly behind the
        /// new ones in depth, and fade out over 300 ms. Only this list forgets them.
        /// </summary>
        private void ClearScores()
        {
            foreach (pSprite p in scoreList)
            {
                p.IsClickable = false;
                p.HoverEffect = null;
                p.AlwaysDraw = false;
                p.Depth -= 0.01F;
                p.FadeOut(300);
            }

            scoreList.Clear();
        }

        /// <summary>
        /// When the creator of the beatmap is the logged-in user, an OK/Cancel dialog must confirm
        /// losing local edits first. The button then dims, its pulse is reversed, and a download to
        /// the beatmap's path with "_" appended is queued from an address built from the file name.
        /// Any exception while queuing is caught.
        /// </summary>
        void checkBeatmapUpdates_OnClick(object sender, EventArgs e)
        {
            if (BeatmapManager.Current.Creator == ConfigManager.sUsername)
                if (DialogResult.OK != MessageBox.Show("Retrieving the latest version will destroy ALL local changes to this beatmap.  Are you sure you want to do this?", "osu!",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                    return;

            pSprite p = (pSprite)sender;

            p.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0.2f, GameBase.Time, GameBase.Time + 400));
            if (p.Tag != null) ((pSprite)p.Tag).Transformations[0] = ((pSprite)p.Tag).Transformations[0].CloneReverse();
            p.IsClickable = false;

            try
            {
                newBeatmapName = BeatmapManager.Current.Filename + "_";
                updateBeatmap = BeatmapManager.Current;

                string url = "http://maps.example/web/maps/" + Path.GetFileName(BeatmapManager.Current.Filename);

                FileNetRequest fnr = new FileNetRequest(BeatmapManager.Current.Filename + "_", url);
                fnr.onFinish += c_DownloadFileCompleted;
                NetManager.AddRequest(fnr);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs when the download finishes. On success the downloaded file replaces the original
        /// and the headers are read again. On failure the button is usable once more, a message is
        /// shown, the pulse is reversed back and any partial download is deleted.
        /// </summary>
        void c_DownloadFileCompleted(string _location, Exception e)
        {
            if (e == null)
            {
                // Trimming '_' removes the underscore added in checkBeatmapUpdates_OnClick, which
                // gives the original path again; the old file is deleted so that the download can
                // be moved into its place.
                File.Delete(newBeatmapName.Trim('_'));
                File.Move(newBeatmapName, newBeatmapName.Trim('_'));

                // ProcessHeaders can give the beatmap a new checksum, so favourite status is read
                // under the old checksum first and then moved to the new one.
                string oldChecksum = updateBeatmap.BeatmapChecksum;

                bool favouritedA = GameBase.FavouritesA.Contains(updateBeatmap.BeatmapChecksum);
                bool favouritedB = GameBase.FavouritesB.Contains(updateBeatmap.BeatmapChecksum);

                BeatmapManager.ProcessHeaders(updateBeatmap);

                if (favouritedA)
                {
                    GameBase.FavouritesA.Remove(oldChecksum);
                    GameBase.FavouritesA.Add(updateBeatmap.BeatmapChecksum);
                }

                if (favouritedB)
                {
                    GameBase.FavouritesB.Remove(oldChecksum);
                    GameBase.FavouritesB.Add(updateBeatmap.BeatmapChecksum);
                }

                RefreshScores();
            }
            else
            {
                checkButton.IsClickable = true;
                checkButton.FadeIn(100);
                GameBase.ShowMessage("An update could not be downloaded at this time.");
                if (checkButton.Tag != null) ((pSprite)checkButton.Tag).Transformations[0] = ((pSprite)checkButton.Tag).Transformations[0].CloneReverse();

                if (File.Exists(newBeatmapName)) File.Delete(newBeatmapName);
            }
        }

        /// <summary>
        /// Starts the replay of the score whose row was clicked, by way of the ranking screen.
        /// </summary>
        void score_OnClick(object sender, EventArgs e)
        {
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            GameBase.ReplayScore = (Score)((pSprite)sender).Tag;
            GameBase.ReplayMode = true;
            GameBase.Instance.ChangeMode(GameStates.Rank);
        }

        /// <summary>
        /// Pulses the logo once per beat. Without beat sync, one beat is the millisecond part of
        /// the game clock, a one-second cycle. When beat sync is on and audio time is past the beat
        /// offset, the phase is the time since the offset modulo beatLength. s_Osu's scale eases
        /// between 0.45 and 0.4, and the black s_Osu1 eases between 0.45 and 0.49 in scale and
        /// between 70% and zero in alpha.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            if (Exiting)
                return;

            int timeSinceLastBeat = gameTime.TotalGameTime.Milliseconds % 1000;
            int lengthOfBeat = 1000;

            if (BeatmapManager.Current != null && AudioEngine.beatSync && AudioEngine.Time - AudioEngine.beatOffset > 0)
            {
                timeSinceLastBeat = (int)((AudioEngine.Time - AudioEngine.beatOffset) % AudioEngine.beatLength);
                lengthOfBeat = (int)AudioEngine.beatLength;
            }

            s_Osu.CurrentScale = SpriteManager.easeInVal(timeSinceLastBeat, 0.45f, 0.4f, lengthOfBeat);

            s_Osu1.CurrentColour = new Color(0, 0, 0, (byte)(255 * SpriteManager.easeInVal(timeSinceLastBeat, 0.7F, 0, lengthOfBeat)));
            s_Osu1.CurrentScale = SpriteManager.easeInVal(timeSinceLastBeat, 0.45f, 0.49f, lengthOfBeat);

            base.Draw(gameTime);

            spriteManager.Draw();
        }

        /// <summary>
        /// GameBase.LoadComplete is called only for a screen that finished building, because an
        /// early exit from the constructor has already called it.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (Exiting)
                return;

            GameBase.LoadComplete();
        }
    }
}
