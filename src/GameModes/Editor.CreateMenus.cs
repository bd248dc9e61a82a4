using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Graphics.UserInterface;

namespace osu.GameModes
{
    partial class Editor : DrawableGameComponent
    {
        private void CreateMenus()
        {
            // This must run before any uiManager.Add below. The pSliderBar further down also
            // receives this manager, so the slider must be built after it.
            uiManager = new SpriteManager();

            // Both time readouts start with empty text on the bottom bar at y = 460, 75 pixels
            // apart horizontally, and are fully opaque from the start; their text has to be filled
            // in through the fields.
            timeText = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5, 460), 1, true, Color.White);
            uiManager.Add(timeText);
            timeText2 = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(80, 460), 1, true, Color.White);
            uiManager.Add(timeText2);

            //general screen stuff
            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-menu-bg-top"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0, true, Color.White));
            // The bottom bar background starts at y = 452, so the time texts (y 460), bookmark
            // buttons (y 450) and seekbar, rate and transport controls (y 460 to 470) all sit over
            // it.
            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-menu-bg-bottom"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 452), 0, true, Color.White));

            //top menu
            uiManager.Add(new pSprite(content.Load<Texture2D>(@"topmenu-bg"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.1f, true, Color.White));
            // The number after the position differs between layers here: 0.1 for the top menu
            // background, 0.8 for the selection highlight below and 1 for the menu text, so the
            // highlight's value falls between the two.
            uiManager.Add(new pSprite(content.Load<Texture2D>(@"topmenu-text"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1, true, Color.White));

            // Kept in a field, unlike the other top-menu sprites, so the highlight can be moved or
            // changed after creation.
            topmenuSelection = new pSprite(content.Load<Texture2D>(@"topmenu-selection"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.8f, true, Color.White);
            uiManager.Add(topmenuSelection);

            // Four sprites with the same texture, all transparent and each carrying Menus.Help;
            // the array is kept so other code can reach each entry by index.
            helpScreens = new pSprite[]
            {
                new pSprite(content.Load<Texture2D>(@"editor-compose-help"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1, true, Color.TransparentWhite, Menus.Help),
                new pSprite(content.Load<Texture2D>(@"editor-compose-help"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1, true, Color.TransparentWhite, Menus.Help),
                new pSprite(content.Load<Texture2D>(@"editor-compose-help"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1, true, Color.TransparentWhite, Menus.Help),
                new pSprite(content.Load<Texture2D>(@"editor-compose-help"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1, true, Color.TransparentWhite, Menus.Help)
            };

            // The array overload of Add also receives Menus.Help here, although each sprite
            // already carries that tag from its constructor.
            uiManager.Add(helpScreens, Menus.Help);

            //design
            pSprite temp = new pSprite(GameBase.SmallFont, "Design mode will allow storyboarding of images and videos,\n"+
                                                    "with full movement, scaling, rotation and fading.\n"+
                                                    "This feature will be implemented shortly :)\n\n" +
                                                    "For now, use these buttons to insert a single image/video,\n"+
                                                    "or change the background colour!", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 240), 0.9F, true, Color.TransparentWhite, Menus.Design);
            uiManager.Add(temp);



            // The zoom buttons sit 16 pixels apart at x = 10 and are opaque from the start. Their
            // click effect scales from 1.1 back to 1 over the range 0 to 200, and HoverEffect gets
            // a default Transformation rather than a scale.
            temp = new pSprite(content.Load<Texture2D>(@"editor-timeline-plus"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(10, 37), 1, true, Color.White);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.1F, 1, 0, 200);
            temp.OnClick += new EventHandler(timelinePlus_OnClick);
            temp.HoverEffect = new Transformation();
            temp.ToolTip = "Increase timeline zoom";
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>(@"editor-timeline-minus"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(10, 53), 1, true, Color.White);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.1F, 1, 0, 200);
            temp.HoverEffect = new Transformation();
            temp.ToolTip = "Decrease timeline zoom";
            temp.OnClick += new EventHandler(timelineMinus_OnClick);
            uiManager.Add(temp);

            // Everything from here to the beat display belongs to the timing menu and starts
            // transparent with Menus.Timing, so none of it shows until that menu is brought up.
            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-beat-bg-window"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(120,85), 0, true, Color.TransparentWhite, Menus.Timing));

            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-beat-bg-metronome"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(450, 0), 0, true, Color.TransparentWhite, Menus.Timing));

            // Each selector row follows one layout: a back at (258, y), arrows centred at (270, y
            // + 10) and (382, y + 10), and a value display centred at x = 324. For this BPM row y
            // = 120 and the display sits at y + 14 (134); the offset, velocity and tick rows use y
            // + 12. Moving a row means shifting all of these together.
            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-beat-selector-back"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(258, 120), 0.2F, true, Color.TransparentWhite, Menus.Timing));
            //These 2 are purposely slightly off positions so they can overlap the back correctly.
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonleft"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(270, 130), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            // The BPM, offset and slider velocity arrows set IsClickRepeatable, while the
            // tick-rate arrows further down set IsClickable instead, so the two kinds of row
            // differ in how their arrows register clicks.
            temp.IsClickRepeatable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2F, 1, 0, 200);
            temp.HoverEffect = new Transformation();
            temp.ToolTip = "Decrease BPM\nHold 'Shift' while clicking for larger changes";
            temp.OnClick += new EventHandler(bpmDown_OnClick);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonright"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(382, 130), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            temp.IsClickRepeatable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2F, 1, 0, 200);
            temp.HoverEffect = new Transformation();
            temp.ToolTip = "Increase BPM\nHold 'Shift' while clicking for larger changes";
            temp.OnClick += new EventHandler(bpmUp_OnClick);
            uiManager.Add(temp);

            // Starts empty, and the field lets the BPM value be written into it later; the "BPM:"
            // label is separate, at x = 212 to the left of the back.
            beatBpmDisplay = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(324, 134), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(beatBpmDisplay);

            temp = new pSprite(GameBase.SmallFont, "BPM:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(212, 120), 0.9f, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(temp);

            
            //offset selector
            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-beat-selector-back"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(258, 150), 0.2F, true, Color.TransparentWhite, Menus.Timing));
            //These 2 are purposely slightly off positions so they can overlap the back correctly.
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonleft"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(270, 160), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            // Same layout as the BPM row shifted down 30 pixels (y = 150), with the same
            // scale-from-1.2 click effect and repeatable clicking.
            temp.IsClickRepeatable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2f, 1, 0, 200);
            temp.OnClick += new EventHandler(offsetLeft_OnClick);
            temp.HoverEffect = new Transformation();
            temp.ToolTip = "Decrease Offset\nHold 'Shift' while clicking for larger changes";
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonright"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(382, 160), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            temp.IsClickRepeatable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2f, 1, 0, 200);
            temp.HoverEffect = new Transformation();
            temp.ToolTip = "Increase Offset\nHold 'Shift' while clicking for larger changes";
            temp.OnClick += new EventHandler(offsetRight_OnClick);
            uiManager.Add(temp);

            // The offset value display is centred at (324, 162), 12 below the row's top, and kept
            // in a field like the BPM display.
            beatOffsetDisplay = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(324, 162), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(beatOffsetDisplay);

            temp = new pSprite(GameBase.SmallFont, "Offset:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(195, 150), 0.9f, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(temp);

            // Unlike the arrow buttons, this one has only a hover effect (scale 1 to 1.1) and no
            // click effect, and its handler is an inline delegate that ignores the sender and
            // arguments and calls ManualTiming.
            temp = new pSprite(content.Load<Texture2D>(@"editor-timing-manual"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(455, 146), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            temp.IsClickable = true;
            temp.HoverEffect = new Transformation(TransformationType.Scale, 1, 1.1F, 0, 200);
            temp.OnClick += delegate { ManualTiming(); };
            temp.ToolTip = "Fine-tune multiple specific timing sections.";
            uiManager.Add(temp);
            
            //extra notes and information
            temp = new pSprite(GameBase.SmallFont, "Note: you should resnap all notes from the timing menu\nafter changing anything here.", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(145, 200), 0.9f, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(temp);

            //slider velocity selector
            temp = new pSprite(GameBase.SmallFont, "Slider Velocity:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(150, 250), 0.9f, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(temp);

            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-beat-selector-back"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(258, 250), 0.2F, true, Color.TransparentWhite, Menus.Timing));
            //These 2 are purposely slightly off positions so they can overlap the back correctly.
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonleft"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(270, 260), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            // These arrows get no tooltip or hover effect, unlike the BPM and offset arrows above
            // them.
            temp.IsClickRepeatable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2f, 1, 0, 200);
            temp.OnClick += new EventHandler(sliderVelocityLeft_OnClick);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonright"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(382, 260), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            temp.IsClickRepeatable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2f, 1, 0, 200);
            temp.OnClick += new EventHandler(sliderVelocityRight_OnClick);
            uiManager.Add(temp);

            // The velocity value display is centred at (324, 262) and kept in a field.
            sliderVelocityDisplay = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(324, 262), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(sliderVelocityDisplay);


            //slider tick rate selector
            temp = new pSprite(GameBase.SmallFont, "Slider Tick Rate:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(142, 280), 0.9f, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(temp);

            uiManager.Add(new pSprite(content.Load<Texture2D>(@"editor-beat-selector-back"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(258, 280), 0.2F, true, Color.TransparentWhite, Menus.Timing));
            //These 2 are purposely slightly off positions so they can overlap the back correctly.
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonleft"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(270, 290), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            // These arrows use IsClickable, not IsClickRepeatable as the other three rows do.
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2f, 1, 0, 200);
            temp.OnClick += new EventHandler(sliderTickLeft_OnClick);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-selector-buttonright"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(382, 290), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1.2f, 1, 0, 200);
            temp.OnClick += new EventHandler(sliderTickRight_OnClick);
            uiManager.Add(temp);

            // The tick rate value display is centred at (324, 292), again 12 below the row's top.
            sliderTickDisplay = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(324, 292), 0.9F, true, Color.TransparentWhite, Menus.Timing);
            uiManager.Add(sliderTickDisplay);


            //Beat squares
            beatSquares = new pSprite[]
            {
                new pSprite(content.Load<Texture2D>(@"white"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(512, 4), 0.9f, true, Color.TransparentWhite),
                new pSprite(content.Load<Texture2D>(@"white"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(543, 4), 0.9f, true, Color.TransparentWhite),
                new pSprite(content.Load<Texture2D>(@"white"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(574, 4), 0.9f, true, Color.TransparentWhite),
                new pSprite(content.Load<Texture2D>(@"white"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(605, 4), 0.9f, true, Color.TransparentWhite)
            };

            uiManager.Add(beatSquares, Menus.Timing);

            // The tap button sits at (514, 28), just under the beat squares, and its click effect
            // fades from 1.0 to 0.8 instead of scaling.
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-tap-button"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(514, 28), 1, true, Color.TransparentWhite, Menus.Timing);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Fade, 1.0F, 0.8F, 0, 200);
            temp.OnClick += new EventHandler(tapButton_OnClick);
            uiManager.Add(temp);

            // The reset button is placed at (455, 4), left of the first beat square, and uses the
            // same fade click effect as the tap button.
            temp = new pSprite(content.Load<Texture2D>(@"editor-beat-reset-button"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(455, 4), 1, true, Color.TransparentWhite, Menus.Timing);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Fade, 1.0F, 0.8F, 0, 200);
            temp.OnClick += new EventHandler(resetButton_OnClick);
            uiManager.Add(temp);

            // CurrentScale is set after construction, so this text draws at 0.9 of its font size.
            beatDisplay = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(230, 20), 1, true, Color.TransparentWhite, Menus.Timing);
            beatDisplay.CurrentScale = .9f;
            uiManager.Add(beatDisplay);
            
            //compose screen

            composeToolSprites = new pSprite[]
            {
                new pSprite(content.Load<Texture2D>(@"editor-draw-select"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 100), 1, true, Color.TransparentWhite, LeftControlset.ComposeTools),
                new pSprite(content.Load<Texture2D>(@"editor-draw-normal"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 160), 1, true, Color.TransparentWhite, LeftControlset.ComposeTools),
                new pSprite(content.Load<Texture2D>(@"editor-draw-slider"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 220), 1, true, Color.TransparentWhite, LeftControlset.ComposeTools),
                new pSprite(content.Load<Texture2D>(@"editor-draw-spinner"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 280), 1, true, Color.TransparentWhite, LeftControlset.ComposeTools)
            };

            // Tooltips are assigned by index, so array order is fixed: 0 select, 1 normal note, 2
            // slider, 3 spinner. Reordering the array without these lines would mislabel the
            // tools.
            composeToolSprites[0].ToolTip = "Select and modify existing notes.\nCtrl+Click: Multi-select, Add point on slider\nRight-click:Remove note/point";
            composeToolSprites[1].ToolTip = "Left-click: Place note\nRight-click: New combo/Remove note(paused).";
            composeToolSprites[2].ToolTip = "Left-click: Start slider, Add point on current slider\nRight-click: Remove note, End current slider";
            composeToolSprites[3].ToolTip = "Left-click: Start spinner at current position\nRight-click: End spinner at current position";

            // All four share the ChangeComposeTool handler, so whatever tells the tools apart must
            // come from the sprite raising the event, not from separate handlers.
            foreach (pSprite p in composeToolSprites)
            {
                p.IsClickable = true;
                p.OnClick += new EventHandler(ChangeComposeTool);
                p.HoverEffect = new Transformation();

                uiManager.Add(p);
            }

            // The keys are exactly the five SoundAdditions values used as tags on
            // soundAdditionSprites below, each once; Dictionary.Add throws on a duplicate key.
            // GridSnap starts true and the others false, and rebuilding the dictionary here
            // discards any earlier toggle state.
            soundAdditionStatus = new Dictionary<SoundAdditions, bool>();
            soundAdditionStatus.Add(SoundAdditions.Finish, false);
            soundAdditionStatus.Add(SoundAdditions.Whistle, false);
            soundAdditionStatus.Add(SoundAdditions.NewCombo, false);
            soundAdditionStatus.Add(SoundAdditions.GridSnap, true);
            soundAdditionStatus.Add(SoundAdditions.DistSnap, false);

            // Passes the current AudioEngine.beatSync value to GameBase.EditorControl during
            // setup, before the beat divisor slider and its labels exist.
            GameBase.EditorControl.BeatSnapChanged(AudioEngine.beatSync);

            // Five toggle buttons at x = 590, 60 pixels apart from y = 100 to 340, in the order
            // NewCombo, Whistle, Finish, GridSnap, DistSnap, each tagged with its SoundAdditions
            // value.
            soundAdditionSprites = new pSprite[]
            {
                new pSprite(content.Load<Texture2D>(@"editor-draw-newcombo"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(590, 100), 1, true, Color.TransparentWhite, SoundAdditions.NewCombo),
                new pSprite(content.Load<Texture2D>(@"editor-sound-whistle"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(590, 160), 1, true, Color.TransparentWhite, SoundAdditions.Whistle),
                new pSprite(content.Load<Texture2D>(@"editor-sound-finish"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(590, 220), 1, true, Color.TransparentWhite, SoundAdditions.Finish),
                new pSprite(content.Load<Texture2D>(@"editor-draw-beatsnap"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(590, 280), 1, true, Color.TransparentWhite, SoundAdditions.GridSnap),
                new pSprite(content.Load<Texture2D>(@"editor-draw-distsnap"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(590, 340), 1, true, Color.TransparentWhite, SoundAdditions.DistSnap)
            };

            // One shared handler, ChangeSoundAddition, serves all five buttons, so a click is told
            // apart by the sprite's SoundAdditions tag rather than by the handler.
            foreach (pSprite p in soundAdditionSprites)
            {
                p.IsClickable = true;
                p.OnClick += new EventHandler(ChangeSoundAddition);
                p.HoverEffect = new Transformation();

                uiManager.Add(p);
            }

            // Only indices 0, 3 and 4 (NewCombo, GridSnap, DistSnap) get tooltips, set after the
            // loop and by position, so the array order above must stay in step with these lines;
            // Whistle and Finish have none.
            soundAdditionSprites[0].ToolTip = "Force the beginning of a new combo\nShortcut: 'Q', right-click in compose mode";
            soundAdditionSprites[3].ToolTip = "Circles will be snapped to the grid by default.\nShortcut: 'Shift' to temporarily toggle";
            soundAdditionSprites[4].ToolTip = "Distance between consecutive circles will be snapped based on their rhythmical difference.\n" +
                                              "Shortcut: 'Alt' to temporarily toggle\n" +
                                              "'Alt'+Mousewheel adjusts snapping multiplier.\n" +
                                              "Snapping multiplier can also be changed by holding 'Alt' and dragging slidebar at the top-right.";

            // Opaque white hint text at (140, 70); FadeOut is started with 8000 before the sprite
            // is added, so it shows immediately and then fades.
            temp = new pSprite(GameBase.SmallFont, "Press 'H' to bring up the quick-reference shortcuts list!", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(140, 70), 1, true, Color.White);
            temp.FadeOut(8000);
            uiManager.Add(temp);


            //bottom seekbar
            seekbar1 = new pSprite(content.Load<Texture2D>("seekbar-over"), FieldTypes.WindowScaleOnly, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 470), 1, true, Color.White);
            uiManager.Add(seekbar1);

            // Bookmark buttons run along y = 450 at x = 150, 170, 190 and 210, with reset set
            // apart at 240. Each is transparent, carries the string tag "bookmark" and is kept in
            // its own field.
            seekAdd = new pSprite(content.Load<Texture2D>("editor-timeline-plus"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(150, 450), 1, true, Color.TransparentWhite, "bookmark");
            seekAdd.IsClickable = true;
            seekAdd.ClickEffect = new Transformation(TransformationType.Scale, 1.1F, 1, 0, 200);
            seekAdd.OnClick += new EventHandler(bookmarkAdd_OnClick);
            seekAdd.HoverEffect = new Transformation();
            seekAdd.ToolTip = "Add new bookmark at current location";
            uiManager.Add(seekAdd);

            // Reuses the timeline-minus texture from the zoom buttons; only the handler and
            // tooltip differ from seekAdd.
            seekDel = new pSprite(content.Load<Texture2D>("editor-timeline-minus"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(170, 450), 1, true, Color.TransparentWhite, "bookmark");
            seekDel.IsClickable = true;
            seekDel.ClickEffect = new Transformation(TransformationType.Scale, 1.1F, 1, 0, 200);
            seekDel.HoverEffect = new Transformation();
            seekDel.ToolTip = "Remove bookmark at current location";
            seekDel.OnClick += new EventHandler(bookmarkDelete_OnClick);
            uiManager.Add(seekDel);

            // Steps back to the earlier bookmark and uses the same scale click effect as the other
            // bookmark buttons.
            seekPrev = new pSprite(content.Load<Texture2D>("editor-timeline-left"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(190, 450), 1, true, Color.TransparentWhite, "bookmark");
            seekPrev.IsClickable = true;
            seekPrev.ClickEffect = new Transformation(TransformationType.Scale, 1.1F, 1, 0, 200);

            seekPrev.HoverEffect = new Transformation();
            seekPrev.ToolTip = "Seek to previous bookmark";
            seekPrev.OnClick += new EventHandler(bookmarkPrev_OnClick);
            uiManager.Add(seekPrev);

            // The next-bookmark button sits 20 pixels right of seekPrev.
            seekNext = new pSprite(content.Load<Texture2D>("editor-timeline-right"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(210, 450), 1, true, Color.TransparentWhite, "bookmark");
            seekNext.IsClickable = true;
            seekNext.HoverEffect = new Transformation();
            seekNext.ToolTip = "Seek to next bookmark";
            seekNext.ClickEffect = new Transformation(TransformationType.Scale, 1.1F, 1, 0, 200);
            seekNext.OnClick += new EventHandler(bookmarkNext_OnClick);
            uiManager.Add(seekNext);

            // Reset stands 30 pixels right of seekNext, a wider gap than the 20-pixel spacing
            // between the other bookmark buttons.
            seekReset = new pSprite(content.Load<Texture2D>("editor-timeline-reset"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(240, 450), 1, true, Color.TransparentWhite, "bookmark");
            seekReset.IsClickable = true;
            seekReset.HoverEffect = new Transformation();
            seekReset.ToolTip = "Reset all bookmarks";
            seekReset.ClickEffect = new Transformation(TransformationType.Scale, 1.1F, 1, 0, 200);
            seekReset.OnClick += new EventHandler(bookmarkReset_OnClick);
            uiManager.Add(seekReset);

            // The arrow starts at x = 600, the same x as the 100 rate button, 10 pixels above the
            // row, so it first points at that button.
            rateArrow = new pSprite(content.Load<Texture2D>("editor-rate-arrow"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, 460), 1, true, Color.White);
            uiManager.Add(rateArrow);

            // Rate buttons are 40 pixels apart (x = 480, 520, 560, 600) and share the
            // rateChangeButton handler; the Tag values 25, 50, 75 and 100 are all that tell them
            // apart.
            temp = new pSprite(content.Load<Texture2D>("editor-rate-25"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.Tag = 25;
            temp.OnClick += new EventHandler(rateChangeButton);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>("editor-rate-50"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(520, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.Tag = 50;
            temp.OnClick += new EventHandler(rateChangeButton);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>("editor-rate-75"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(560, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.Tag = 75;
            temp.OnClick += new EventHandler(rateChangeButton);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>("editor-rate-100"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.Tag = 100;
            temp.OnClick += new EventHandler(rateChangeButton);
            uiManager.Add(temp);

            // The same two Transformation objects go to all four transport buttons, so changing
            // these lines changes every one of them. Hover scales from 1 to 1.4 and click from 1.1
            // to 1.4, both over 0 to 100 with EasingTypes.In.
            Transformation enlargeIn = new Transformation(TransformationType.Scale, 1, 1.4F, 0, 100);
            enlargeIn.Easing = EasingTypes.In;
            Transformation enlargeOut = new Transformation(TransformationType.Scale, 1.1F, 1.4F, 0, 100);
            enlargeOut.Easing = EasingTypes.In;

            // Transport buttons are centred on y = 470 at x = 350, 375 and 400, 25 pixels apart,
            // with the test button after a 30-pixel gap at 430.
            temp = new pSprite(content.Load<Texture2D>("editor-button-play"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(350, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.ClickEffect = enlargeOut;
            temp.HoverEffect = enlargeIn;
            temp.OnClick += new EventHandler(buttonPlay_OnClick);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>("editor-button-pause"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(375, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.ClickEffect = enlargeOut;
            temp.HoverEffect = enlargeIn;
            temp.OnClick += new EventHandler(buttonPause_OnClick);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>("editor-button-stop"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(400, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.ClickEffect = enlargeOut;
            temp.HoverEffect = enlargeIn;
            temp.OnClick += new EventHandler(buttonStop_OnClick);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>("editor-button-test"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(430, 470), 1, true, Color.White);
            temp.IsClickable = true;
            temp.ClickEffect = enlargeOut;
            temp.HoverEffect = enlargeIn;
            temp.OnClick += new EventHandler(buttonTest_OnClick);
            uiManager.Add(temp);


            // The slider gets uiManager together with its numeric arguments, a position of (450,
            // 25) and 140, so its right end sits near x = 590.
            beatDivisorSlider = new pSliderBar(uiManager,1,8,1,new Vector2(450, 25), 140);

            
            // Unlike the sprites, which only go into uiManager, the slider is also added to the
            // game's component collection, which XNA updates each frame. A second call to
            // CreateMenus adds another slider there.
            GameBase.Game.Components.Add(beatDivisorSlider);

            // The title sits at (440, 0) above the slider, drawn at 0.8 scale and tagged
            // Menus.Compose, so it appears only with the compose controls.
            sliderBarTitle = new pSprite(GameBase.SmallFont, "Beat Snap Divisor:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(440, 0), 1, true, Color.TransparentWhite, Menus.Compose);
            sliderBarTitle.CurrentScale = .8f;
            uiManager.Add(sliderBarTitle);
            
            // The divisor readout at x = 600 sits just past the slider's right end (450 + 140 =
            // 590) and starts empty.
            beatDivisorText = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(600, 15), 1, true, Color.TransparentWhite, Menus.Compose);
            uiManager.Add(beatDivisorText);

            // Click and hover both fade this break button from 0.8 to 1; it belongs to the compose
            // menu.
            temp = new pSprite(content.Load<Texture2D>(@"editor-break-time"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(520, 50), 1, true, Color.TransparentWhite, Menus.Compose);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Fade, 0.8F, 1, 0, 200);
            temp.HoverEffect = new Transformation(TransformationType.Fade, 0.8F, 1, 0, 200);
            temp.OnClick += new EventHandler(insertBreakTime_OnClick);
            temp.ToolTip = "Click this button to add a break period at the current\n"+
                                        "cursor position.  You must already be between two notes - the length of\n" +
                                        "the break will automatically be calculated.";
            uiManager.Add(temp);

            //Design menu
            temp = new pSprite(content.Load<Texture2D>(@"editor-design-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 310), 1, true, Color.TransparentWhite, Menus.Design);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1, 1.3F, 0, 200);
            temp.HoverEffect = new Transformation(TransformationType.Scale, 1, 1.3F, 0, 200);
            temp.OnClick += new EventHandler(insertBackground_OnClick);
            uiManager.Add(temp);
            temp = new pSprite(content.Load<Texture2D>(@"editor-design-colour"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 340), 1, true, Color.TransparentWhite, Menus.Design);
            temp.IsClickable = true;
            temp.ClickEffect = new Transformation(TransformationType.Scale, 1, 1.3F, 0, 200);
            temp.HoverEffect = new Transformation(TransformationType.Scale, 1, 1.3F, 0, 200);
            temp.OnClick += new EventHandler(changeColour_OnClick);
            uiManager.Add(temp);
        }
    }
}
