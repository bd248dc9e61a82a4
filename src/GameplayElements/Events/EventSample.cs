/*
 * Plays a sound file from the current beatmap folder at one point in time, so start and end are
 * always the same value.
 */
using System;
using Un4seen.Bass;
using osu.GameplayElements.Beatmaps;
using osu.Audio;

namespace osu.GameplayElements.Events
{
    class EventSample : Event
    {
        int SoundTime;
        internal SampleCacheItem SampleCache;
        internal int SampleChannel;

        public EventSample(string filename, int time, StoryLayer layer)
        {
            Type = EventTypes.Sample;
            Filename = filename;

            // BASS loads the whole file (offset and length 0) and allows 5 simultaneous playbacks;
            // when all are busy, the one furthest into playback is overridden.
            SampleChannel = Bass.BASS_SampleLoad(BeatmapManager.Current.ContainingFolder + "\\" + Filename, 0, 0, 5, BASSFlag.BASS_SAMPLE_OVER_POS);
            SoundTime = time;
            Layer = layer;

            // The cache item receives the time by value, so later StartTime or EndTime assignments
            // change only SoundTime.
            SampleCache = new SampleCacheItem(SoundTime, SampleChannel);
        }

        internal override int StartTime
        {
            get
            {
                return SoundTime;
            }
            set
            {
                SoundTime = value;
            }
        }

        internal override int EndTime
        {
            get
            {
                return SoundTime;
            }
            set
            {
                SoundTime = value;
            }
        }
    }
}
