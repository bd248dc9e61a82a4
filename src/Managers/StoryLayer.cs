/*
 * Layers in declaration order, from Background 0 to Foreground 3; EventSprite derives its draw
 * depth from the layer.
 */
namespace osu.Managers
{
    internal enum StoryLayer
    {
        Background,
        Failing,
        Passing,
        Foreground
    }
}
