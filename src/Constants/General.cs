/*
 * Holds values shared across the game as integer and string constants, including IRC channel names
 * and a default font face, plus a static array of editor tip sentences. The constants are fixed
 * when the code that uses them is compiled. The tip array is a single object that is read at run
 * time and can be changed.
 */
namespace osu.Constants
{
    /// <summary>
    /// The class is internal and has only static members, so everything here is visible only inside
    /// this assembly. It is not marked static, so it can still be instantiated, but an instance
    /// holds no state.
    /// </summary>
    internal class General
    {
        /// <summary>
        /// As a const, 50 is copied into each place that reads it when that code is compiled, so a
        /// new value takes effect only after the code that uses it is rebuilt.
        /// </summary>
        internal const int SLIDER_DETAIL_LEVEL = 50;
        /// <summary>
        /// This is a plain int rather than an enum value, so it can be passed straight to any call
        /// that expects an integer. The same compile-time inlining as above applies to it.
        /// </summary>
        internal const int SYSTEM_METRIC_TABLETPC = 86;
                
        /// <summary>
        /// All three channel names include the leading '#', so a name written without it will not
        /// match. C# string equality is case-sensitive by default, so '#OSU' is not equal to
        /// IRC_CHANNEL_OSU.
        /// </summary>
        internal const string IRC_CHANNEL_ERROR = "#error"; //_Do not use THIS for anything!_
        internal const string IRC_CHANNEL_GLOBAL = "#global";
        internal const string IRC_CHANNEL_OSU = "#osu";

        /// <summary>
        /// Unlike the other constants this one is public, but the enclosing class is internal, so
        /// it is still reachable only from within this assembly.
        /// </summary>
        public const string FONT_FACE_DEFAULT = "Tahoma";
        /// <summary>
        /// The field is static but neither readonly nor const, so the array reference and each
        /// element can be reassigned at run time, and every reader sees the change. Key names such
        /// as 'H', 'V' and 'J/K' appear only as text, and nothing ties them to actual bindings, so
        /// the tips must be edited by hand if shortcuts change. An index into the array must stay
        /// between 0 and EditorTips.Length - 1.
        /// </summary>
        internal static string[] EditorTips = new string[] {
            "Press 'H' to bring up the quick-reference shortcuts list!",
            "Press 'V' to quickly jump to the last hit-circle.  Press it again to jump to the end of the audio",
            "Timing is very important; a wrongly timed beatmap makes it very difficult to place beats correctly and is frustrating to play. If you need timing assistance, submit your beatmap to the Beatmap Help forum.",
            "Distance Snapping can help you determine beat spacing, i.e. the correct distance between beats based on how far apart they are on the timeline.",
            "Use spinners sparingly!",
            "If you need additional help, don't shout HEEEAAALP! or OUENDAAAN! Try reading the site's FAQ, ask a question at osu's IRC channel or post at the Beatmap Help forum.",
            "Generally speaking, the harder the beatmap, the longer combos tend to be, but don't make them too long! Up to 15-18 beats are acceptable.",
            "Beats placed on top of each will be stacked in play mode. You can place these by disabling distance snapping (hold 'Alt' to toggle off).",
            "If you place a beat after a spinner, try to put it far enough in the timeline so that the player has enough time to readjust their aim.",
            "You can have more than one type of slider in a single beatmap - just change the curve type in the Options menu.",
            "You can use Copy (Ctrl+C) and Paste (Ctrl+V) to repeat beat patterns in your beatmap. Try to mix things up by flipping them horizontally (Ctrl+H), vertically (Ctrl+J), or rotating them (Ctrl+> and Ctrl+<).",
            "Spice your beatmap up by using Whistle and Finish sounds to punctuate certain points! However, overusing these sounds may have the opposite effect.",
            "Try to put some breaks in your beatmap to allow players a moment's rest! Ideally, breaks should be between 5-15 seconds and occur every 40 seconds-1 minute of play time, but this can vary depending on the song.",
            "If you want to make a more difficult version of a beatmap, try adding more beats where possible, use less or faster sliders, make combos longer, and change the difficulty settings at the Song Setup screen.",
            "If you want to make an easier version of a beatmap, follow a steady and intuitive beat, try removing some beats, use more or slower sliders, make combos shorter, and change the difficulty settings at the Song Setup screen.",
            "Try arranging beats and sliders in patterns of lines, curves or angles to make your beatmap more intuitive to play and nice to watch. Grid Snapping may help you with this.",
            "Test your beatmap often to identify potential problems and improvements.",
            "Use the speed buttons at the lower right-hand corner of the Editor (or press the (Ctrl+) Up and Down arrow keys) to slow the song down and determine the offset, timing, and make beat placement easier.",
            "If you have placed some beats and then change the timing settings, don't forget to resnap the beats and recalc the sliders from the Options menu, then snap manually any beats that are still misplaced.",
            "In some songs, the tempo can change in certain places. In this case, you should use the Timing screen to make additional timing sections with the offset being the point where the song's tempo changes.",
            "Bookmarks can help you and others move quickly to important points in your beatmap. Hover your mouse over the seek bar at the bottom of the Editor screen to display the Bookmark buttons.",
            "When placing a slider, click often along its path to create waypoints that you can adjust to make it smoother. You can add a waypoint after placing a slider by holding Ctrl and clicking on the line between two waypoints. Right clicking on a waypoint will remove it.",
            "Extra-lengthy spinners are tiring, while short spinners are disorienting. Try to keep your spinners a few seconds long, and avoid placing a lot of spinners one after the other.",
            "Right-clicking on objects on the beatmap or the timeline will remove them. Right clicking on an empty spot will make the next beat or any selected beats the start of a new combo.",
            "Place bookmarks at important points in your beatmap, such as at the start of a change in timing, after a break, or at the start of song's verse, chorus or bridge. But don't go overboard!",
            "Use the J/K keys to shift selected beats backward/forward by one timing division",
            "I just ate a cake.",
            "Press F5 or click the \"test\" button at the bottom of the screen to test a beatmap from the section you are at. This can help identify problems with health drain and placement of beats. It can also help you practice a particular section of a song.",
            "Zoom in on the timeline by hovering your mouse over the timeline and holding alt using the mousewheel. You can also press the +/- buttons to the left of the timeline. This can help clarify the timing of beats in the timeline. ",
            "Try to keep your distance spacing similar to the slider velocity. 1.00 slider velocity correlates to 1.0 distance spacing. Significant differences between velocity and spacing can be very disorientating and unintuitive for players.",
            "You can use both the soft and normal sound sets if you add multiple timing sections. If the timing is constant for the entire song, just add a new timing section on the beat and change the sound set used in the timing panel.",
            "If double/triple checking your timings or beat placements, use the audio speed (.25x, .50x) in the lower-right corner in the editor. Shortcut keys are up/down arrows or ctrl + up/down arrows"
        };




    }
}
