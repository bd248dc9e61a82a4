/*
 * The callback signature raised when replay data arrives, passing only the sender.
 */
namespace osu.GameplayElements.Scoring
{
    internal delegate void GotReplayDataHandler(object sender);
}
