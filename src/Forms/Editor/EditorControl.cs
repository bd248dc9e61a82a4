/*
 * Builds the editor's menu bar and sends each menu choice to the editor set by RegisterEditor.
 * Option groups such as snap divisor, grid size and playback rate are built by Group, which stores
 * each choice's value in the item's Tag. The editor reports its current settings back through the
 * Changed methods, which tick the matching item with Check. Item handlers call the editor with no
 * null check, so menus must only be used between RegisterEditor and UnregisterEditor.
 * GameBase.MenuActive is set true when the strip activates and false when it deactivates.
 */
using System;
using System.Windows.Forms;
using osu.Audio;
using osu.GameplayElements.HitObjects;

namespace osu.Forms.Editor
{
    /// <summary>
    /// The editor's menu strip. GameBase docks it at the top of the game window while an editor
    /// is registered; each item calls the registered editor.
    /// </summary>
    internal class EditorControl : MenuStrip
    {
        /// <summary>
        /// The editor every item calls; null before RegisterEditor and after UnregisterEditor.
        /// </summary>
        private GameModes.Editor editor;
        internal ToolStripMenuItem menuItemUndo;
        internal ToolStripMenuItem menuItemRedo;
        private readonly ToolStripMenuItem menuScreens;
        private readonly ToolStripMenuItem menuRate;
        private readonly ToolStripMenuItem menuDivisor;
        private readonly ToolStripMenuItem menuGrid;
        private readonly ToolStripMenuItem menuCurve;
        private readonly ToolStripMenuItem menuTimeSignature;
        private readonly ToolStripMenuItem menuMetronome;
        private readonly ToolStripMenuItem menuResnapSection;

        internal EditorControl()
        {
            Dock = DockStyle.Top;

            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Save as new difficulty...", null, delegate { editor.SaveAs(); });
            file.DropDownItems.Add("Create .osz package...", null, delegate { editor.PackageOsz(); });
            file.DropDownItems.Add("Submit beatmap...", null, delegate { editor.Submit(); });

            ToolStripMenuItem edit = new ToolStripMenuItem("Edit");
            menuItemUndo = new ToolStripMenuItem("Undo", null, delegate { editor.Undo(); });
            menuItemRedo = new ToolStripMenuItem("Redo", null, delegate { editor.Redo(); });
            // Both start disabled, and this class never enables them.
            menuItemUndo.Enabled = menuItemRedo.Enabled = false;
            edit.DropDownItems.AddRange(new ToolStripItem[] { menuItemUndo, menuItemRedo });

            menuScreens = Group("View", new string[] { "Compose", "Design", "Timing" },
                                new object[] { GameModes.Editor.Menus.Compose, GameModes.Editor.Menus.Design, GameModes.Editor.Menus.Timing },
                                delegate(object v) { editor.LoadMenu((GameModes.Editor.Menus)v); });

            ToolStripMenuItem compose = new ToolStripMenuItem("Compose");
            // Each label maps to the divisor passed to the editor: "1/4" sends 4, "1/6" sends 6.
            menuDivisor = Group("Beat snap divisor", new string[] { "1/1", "1/2", "1/3", "1/4", "1/6", "1/8" },
                                new object[] { 1, 2, 3, 4, 6, 8 }, delegate(object v) { editor.ChangeSnapDivisor((int)v); });
            // GetNames and GetValues list the enum in the same order, so item i shows the name of
            // value i, and its Tag is a boxed enum that Check can match.
            menuGrid = Group("Grid size", Enum.GetNames(typeof(GameModes.Editor.GridSizes)), Enum.GetValues(typeof(GameModes.Editor.GridSizes)),
                             delegate(object v) { editor.ChangeGridSize((GameModes.Editor.GridSizes)v); });
            menuCurve = Group("Slider curve type", Enum.GetNames(typeof(Slider.CurveTypes)), Enum.GetValues(typeof(Slider.CurveTypes)),
                              delegate(object v) { editor.ChangeSliderCurve((Slider.CurveTypes)v); });
            menuRate = Group("Playback rate", new string[] { "25%", "50%", "75%", "100%" },
                             new object[] { 25, 50, 75, 100 }, delegate(object v) { editor.ChangeAudioRate((int)v); });
            compose.DropDownItems.AddRange(new ToolStripItem[] { menuDivisor, menuGrid, menuCurve, menuRate });

            ToolStripMenuItem timing = new ToolStripMenuItem("Timing");
            menuTimeSignature = Group("Time signature", new string[] { "4/4", "3/4" },
                                      new object[] { TimeSignatures.SimpleQuadruple, TimeSignatures.SimpleTriple },
                                      delegate(object v) { editor.ChangeTimeSignature((TimeSignatures)v); });
            menuMetronome = new ToolStripMenuItem("Metronome");
            menuMetronome.CheckOnClick = true;
            // Setting Checked from code also raises CheckedChanged, so this handler checks for a
            // registered editor before writing to it.
            menuMetronome.CheckedChanged += delegate { if (editor != null) editor.Metronome = menuMetronome.Checked; };
            menuResnapSection = new ToolStripMenuItem("Resnap current section", null, delegate { editor.beatSnapSong(true); });
            timing.DropDownItems.AddRange(new ToolStripItem[] { menuTimeSignature, menuMetronome, new ToolStripSeparator(),
                new ToolStripMenuItem("Resnap all notes", null, delegate { editor.beatSnapSong(); }), menuResnapSection,
                new ToolStripMenuItem("Recalculate slider lengths", null, delegate { editor.beatRecalcSliders(); }) });

            Items.AddRange(new ToolStripItem[] { file, edit, menuScreens, compose, timing });
            MenuActivate += delegate { GameBase.MenuActive = true; };
            MenuDeactivate += delegate { GameBase.MenuActive = false; };
        }

        /// <summary>
        /// Builds a submenu with one item per name. value is declared inside the loop, so each
        /// click delegate captures its own entry. Item i gets values[i] as its Tag, so names and
        /// values must match in length and order.
        /// </summary>
        private static ToolStripMenuItem Group(string text, string[] names, Array values, Action<object> click)
        {
            ToolStripMenuItem menu = new ToolStripMenuItem(text);
            for (int i = 0; i < names.Length; i++)
            {
                object value = values.GetValue(i);
                ToolStripMenuItem item = new ToolStripMenuItem(names[i], null, delegate { click(value); });
                item.Tag = value;
                menu.DropDownItems.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Ticks the item whose Tag equals value and unticks the rest. Equals compares boxed values
        /// by type too, so an int never matches an enum Tag. Every drop-down item must be a
        /// ToolStripMenuItem with a Tag, as Group makes them.
        /// </summary>
        private static void Check(ToolStripMenuItem menu, object value)
        {
            foreach (ToolStripMenuItem item in menu.DropDownItems)
                item.Checked = item.Tag.Equals(value);
        }

        internal void RegisterEditor(GameModes.Editor e)
        {
            // editor is set before Checked, because changing Checked raises CheckedChanged, which
            // writes the value back to the editor just registered.
            editor = e;
            menuMetronome.Checked = e.Metronome;
        }

        internal void UnregisterEditor()
        {
            editor = null;
        }

        internal void ScreenSizeChanged()
        {
            PerformLayout();
        }

        /// <summary>
        /// Only the ticks change: setting Checked does not raise Click, so the editor is not called
        /// back. Group items do not tick themselves on click, so the Changed methods alone move the
        /// tick.
        /// </summary>
        internal void AudioRateChanged(int percent)
        {
            Check(menuRate, percent);
        }

        internal void TimeSignatureChanged(TimeSignatures signature)
        {
            Check(menuTimeSignature, signature);
        }

        internal void MenuChanged(GameModes.Editor.Menus menu)
        {
            Check(menuScreens, menu);
        }

        internal void SliderCurveTypeChanged(Slider.CurveTypes curveType)
        {
            Check(menuCurve, curveType);
        }

        internal void BeatSnapDivisorChanged(int divisor)
        {
            Check(menuDivisor, divisor);
        }

        internal void GridSizeChanged(GameModes.Editor.GridSizes size)
        {
            Check(menuGrid, size);
        }

        internal void BeatSnapChanged(bool beatSync)
        {
            // The item is greyed out whenever the editor reports no beat sync.
            menuResnapSection.Enabled = beatSync;
        }
    }
}
