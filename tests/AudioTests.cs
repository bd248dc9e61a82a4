using System.Collections.Generic;
using osu.Audio;
using osu.Configuration;
using Xunit;

namespace osu.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one after another, so these tests never drive
    /// the shared game at the same time.
    /// </summary>
    [Collection("Game")]
    public class AudioTests
    {
        private readonly GameHost game;

        /// <summary>
        /// xUnit passes in the shared GameHost fixture, so every test here works on the same
        /// running game.
        /// </summary>
        public AudioTests(GameHost game)
        {
            this.game = game;
        }

        /// <summary>
        /// On the Options screen nothing else drives the music, and the offset set on entry stays.
        /// </summary>
        [Fact]
        public void TimeFollowsTheStreamPlusOffsetThroughSeekPauseAndTheEnd()
        {
            // The offset is read first so that the finally block can put it back even when an
            // assertion fails.
            int offset = game.Do(() => ConfigManager.sOffset);
            // The clip's length is what the end check expects: the stream end plus the 200 ms
            // offset falls in the 1150–1200 range.
            TestData.WriteWav("clock.wav", 1);
            try
            {
                game.Do(() => ConfigManager.sOffset = 200);
                game.ChangeModeAndWait(GameStates.Options);

                game.Do(() =>
                {
                    AudioEngine.LoadAndPreviewMp3("clock.wav", false);
                    Assert.Equal(AudioEngine.AudioStates.Playing, AudioEngine.AudioState);
                    Assert.True(AudioEngine.Pause());
                    Assert.True(AudioEngine.Paused);
                    // seekTo takes seconds of stream: 0.5 s is 500 ms, and with the 200 ms offset
                    // Time reads 700.
                    AudioEngine.seekTo(0.5f);
                    Assert.Equal(700, AudioEngine.Time);
                });
                // The wait is measured in frames of game time, so that a paused clock would get
                // the chance to drift if it were going to.
                int frame = game.Do(() => GameBase.Time);
                GameHost.WaitFor(() => GameBase.Time > frame + 100);
                game.Do(() =>
                {
                    Assert.Equal(AudioEngine.AudioStates.Paused, AudioEngine.AudioState);
                    Assert.Equal(700, AudioEngine.Time);
                    // Pause acts as a toggle. It returns true when it pauses and false when it
                    // resumes, so this false call sets the music playing again.
                    Assert.False(AudioEngine.Pause());
                    Assert.Equal(AudioEngine.AudioStates.Playing, AudioEngine.AudioState);
                });

                GameHost.WaitFor(() => AudioEngine.Time > 900);
                game.Do(() =>
                {
                    // The ahead value is the stream position plus the offset, minus Time. For
                    // example, a stream at 0.8 s gives 800 + 200 = 1000, and a Time of 950 gives
                    // 50. Time may lag the stream by up to 150 ms, but it must never run ahead of
                    // it.
                    int ahead = (int)(AudioEngine.audioTime * 1000) + 200 - AudioEngine.Time;
                    Assert.InRange(ahead, 0, 150);
                });

                GameHost.WaitFor(() => AudioEngine.AudioState != AudioEngine.AudioStates.Playing, 5);
                game.Do(() =>
                {
                    Assert.Equal(AudioEngine.AudioStates.Stopped, AudioEngine.AudioState);
                    // A one-second stream plus the 200 ms offset ends at 1200. The lower bound
                    // allows the clock to stop up to 50 ms short of that.
                    Assert.InRange(AudioEngine.Time, 1150, 1200);
                    // Once playback has stopped, Pause reports false and leaves the state at
                    // Stopped.
                    Assert.False(AudioEngine.Pause());
                    Assert.Equal(AudioEngine.AudioStates.Stopped, AudioEngine.AudioState);
                });
            }
            finally
            {
                // Switching back to Menu before restoring the offset leaves the Options screen the
                // same way every other test does.
                game.ChangeModeAndWait(GameStates.Menu);
                game.Do(() => ConfigManager.sOffset = offset);
            }
        }

        [Fact]
        public void BeatLengthAndOffsetComeFromTheTimingPointInForce()
        {
            game.Do(() =>
            {
                List<TimingPoint> saved = AudioEngine.TimingPoints;
                int time = AudioEngine.Time;
                try
                {
                    // The offsets are 1000, 5000 and 9000 ms, with beat lengths of 500, 400 and
                    // 300 ms.
                    AudioEngine.TimingPoints = new List<TimingPoint> { new TimingPoint(1000, 500), new TimingPoint(5000, 400), new TimingPoint(9000, 300) };

                    // Time 0 is before the first point, so the first point still applies: 500 ms
                    // beats from offset 1000.
                    Assert.Equal(500, AudioEngine.beatLengthAt(0));
                    Assert.Equal(1000, AudioEngine.beatOffsetAt(0));
                    Assert.Equal(500, AudioEngine.beatLengthAt(4999));
                    // A point takes force exactly at its own offset: 4999 still gives 500, but
                    // 5000 gives 400.
                    Assert.Equal(400, AudioEngine.beatLengthAt(5000));
                    Assert.Equal(5000, AudioEngine.beatOffsetAt(8999));
                    // Past the last point, the last point stays in force.
                    Assert.Equal(300, AudioEngine.beatLengthAt(20000));
                    Assert.Equal(9000, AudioEngine.beatOffsetAt(20000));

                    // Setting Time moves activeTimingPoint to index 1, the point at 5000. Its 400
                    // ms beat gives 60000 / 400 = 150 BPM.
                    AudioEngine.Time = 6000;
                    Assert.Equal(1, AudioEngine.activeTimingPoint);
                    Assert.Equal(400, AudioEngine.beatLength);
                    Assert.Equal(150, AudioEngine.calculateBpm());

                    // With an empty list there is no active point (index -1), the beat length
                    // reads 0 and beatSync is off.
                    AudioEngine.TimingPoints = new List<TimingPoint>();
                    Assert.Equal(-1, AudioEngine.activeTimingPoint);
                    Assert.Equal(0, AudioEngine.beatLengthAt(3000));
                    Assert.False(AudioEngine.beatSync);
                    // Setting a beat length while the list is empty adds one point at offset 0
                    // with that length, and this turns beatSync on.
                    AudioEngine.beatLength = 250;
                    TimingPoint tapped = Assert.Single(AudioEngine.TimingPoints);
                    Assert.Equal(0, tapped.offset);
                    Assert.Equal(250, tapped.beatLength);
                    Assert.True(AudioEngine.beatSync);
                }
                finally
                {
                    // Time is restored as well, because setting it above changed the active point.
                    AudioEngine.TimingPoints = saved;
                    AudioEngine.Time = time;
                }
            });
        }
    }
}
