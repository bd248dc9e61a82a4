namespace osu.Audio
{
    /// <summary>
    /// A sample that AudioEngine plays when the audio clock crosses Time.
    /// </summary>
    internal class SampleCacheItem
    {
        internal int Time;
        internal int SampleHandle;

        internal SampleCacheItem(int time, int sampleHandle)
        {
            Time = time;
            SampleHandle = sampleHandle;
        }
    }
}
