using osu.GameModes;
using osu.GameplayElements.Beatmaps;
using Xunit;

namespace osu.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        private readonly GameHost game;

        public MenuTests(GameHost game)
        {
            this.game = game;
        }

        [Fact]
        public void StartsToTheMenuWithTheSongsFolderScanned()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            Beatmap map = game.Do(() => BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song"));
            Assert.NotNull(map);
            Assert.Equal("Test Artist", map.Artist);
            Assert.Equal("Normal", map.Version);
        }
    }
}
