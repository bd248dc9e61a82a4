using Microsoft.Xna.Framework.Graphics;

using osu.Graphics.Renderers;
using osu.Graphics;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.HitObjects;
using osu.GameplayElements.Scoring;

using Microsoft.Xna.Framework;
using osu.Graphics.Skins;
using osu.Graphics.Sprites;
using osu.Audio;
    
namespace osu.GameplayElements
{
}
