using System.Xml.Serialization;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Audio;

using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using osu.GameplayElements.Beatmaps.FormatImplementations;
using osu.Libraries.Compression;
using osu.Graphics;
using osu.Graphics.Primitives;
using osu.Graphics.Renderers;
using osu.Audio;
using osu.Online;
using osu.Input;

namespace osu.GameplayElements.Beatmaps
{
    internal delegate void GotOnlineScoresHandler(object sender);

    /// <summary>
    /// Unknown is 0, so a status never set reads as Unknown rather than NotSubmitted.
    /// </summary>
    internal enum SubmissionStatus
    {
        Unknown,
        NotSubmitted,
        Pending,
        UpdateAvailable,
        Ranked
    }
}
