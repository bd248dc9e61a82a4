// Stands in for the audio device library's device information.
namespace Un4seen.Bass
{
    public class BASS_INFO
    {
        /// <summary>
        /// Milliseconds between a call to play and the sound being heard.
        /// </summary>
        public int latency;
    }
}
