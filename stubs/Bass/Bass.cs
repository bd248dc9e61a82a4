// Stands in for the audio device library's calls: streams and samples are handles to silent clocks.
using System;
using System.Collections.Generic;

namespace Un4seen.Bass
{
    public static class Bass
    {
        private class Sample
        {
            internal Channel Data;
            internal int Max;
            internal BASSFlag Flags;
            internal readonly List<int> Channels = new List<int>();
        }

        private static readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
        private static readonly Dictionary<int, Sample> samples = new Dictionary<int, Sample>();
        private static int lastHandle;

        /// <summary>
        /// Opens no device and reports success whatever the arguments, unlike BASS, whose BASS_Init
        /// returns false when the device cannot be initialised.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win, object clsid)
        {
            return true;
        }

        /// <summary>
        /// No device: nothing is buffered, so the latency is 0.
        /// </summary>
        public static BASS_INFO BASS_GetInfo()
        {
            return new BASS_INFO();
        }

        /// <summary>
        /// 0 when the file cannot be read.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            // Offset, length and flags are ignored and the whole file is used, whereas BASS starts
            // at offset and streams length bytes, 0 meaning to the end.
            Channel c = Channel.FromFile(file);
            if (c == null)
                return 0;
            channels[++lastHandle] = c;
            return lastHandle;
        }

        public static bool BASS_StreamFree(int handle)
        {
            return channels.Remove(handle);
        }

        /// <summary>
        /// A file that cannot be read still gives a sample, of no length, whose channels play nothing.
        /// </summary>
        public static int BASS_SampleLoad(string file, long offset, int length, int max, BASSFlag flags)
        {
            // BASS itself returns 0 for a file it cannot load.
            Sample s = new Sample();
            s.Data = Channel.FromFile(file) ?? new Channel(0, 44100, 2, null, null);
            s.Max = max;
            s.Flags = flags;
            samples[++lastHandle] = s;
            return lastHandle;
        }

        /// <summary>
        /// Reuses a stopped channel of the sample, or makes a new one up to its maximum; past that,
        /// BASS_SAMPLE_OVER_POS takes the channel furthest along.
        /// </summary>
        public static int BASS_SampleGetChannel(int handle, bool onlyNew)
        {
            Sample s;
            if (!samples.TryGetValue(handle, out s))
                return 0;
            int over = 0;
            foreach (int h in s.Channels)
            {
                if (!onlyNew && channels[h].State == BASSActive.BASS_ACTIVE_STOPPED)
                    return h;
                if (over == 0 || channels[h].Position > channels[over].Position)
                    over = h;
            }
            if (s.Channels.Count < s.Max)
            {
                channels[++lastHandle] = new Channel(s.Data);
                s.Channels.Add(lastHandle);
                return lastHandle;
            }
            // Only BASS_SAMPLE_OVER_POS overrides here; BASS_SAMPLE_OVER_VOL, which in BASS
            // replaces the quietest channel, gives 0 as if no flag were set.
            if ((s.Flags & BASSFlag.BASS_SAMPLE_OVER_POS) == 0)
                return 0;
            channels[over].Stop();
            channels[over].Position = 0;
            return over;
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            Channel c;
            if (!channels.TryGetValue(handle, out c))
                return false;
            c.Play(restart);
            return true;
        }

        public static bool BASS_ChannelPause(int handle)
        {
            Channel c;
            return channels.TryGetValue(handle, out c) && c.Pause();
        }

        public static bool BASS_ChannelStop(int handle)
        {
            Channel c;
            if (!channels.TryGetValue(handle, out c))
                return false;
            c.Stop();
            return true;
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            Channel c;
            return channels.TryGetValue(handle, out c) ? c.State : BASSActive.BASS_ACTIVE_STOPPED;
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            Channel c;
            return channels.TryGetValue(handle, out c) ? (long)(c.Length * c.BytesPerSecond) : -1;
        }

        public static long BASS_ChannelGetPosition(int handle)
        {
            Channel c;
            return channels.TryGetValue(handle, out c) ? (long)(c.Position * c.BytesPerSecond) : -1;
        }

        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            Channel c;
            if (!channels.TryGetValue(handle, out c) || pos < 0 || pos > c.Length * c.BytesPerSecond)
                return false;
            c.Position = (double)pos / c.BytesPerSecond;
            return true;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            Channel c;
            return channels.TryGetValue(handle, out c) && pos >= 0 ? (double)pos / c.BytesPerSecond : -1;
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            Channel c;
            return channels.TryGetValue(handle, out c) && pos >= 0 ? (long)(pos * c.BytesPerSecond) : -1;
        }

        /// <summary>
        /// BASS_ATTRIB_FREQ sets the speed of the channel's clock against its file's own rate; volume and pan
        /// change nothing, as nothing is heard.
        /// </summary>
        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            Channel c;
            if (!channels.TryGetValue(handle, out c))
                return false;
            if (attrib == BASSAttribute.BASS_ATTRIB_FREQ)
                c.SetFrequency(value);
            return true;
        }

        /// <summary>
        /// Only BASS_ATTRIB_FREQ is kept.
        /// </summary>
        public static bool BASS_ChannelGetAttribute(int handle, BASSAttribute attrib, ref float value)
        {
            Channel c;
            // Any other attribute fails here, while BASS also reports volume and pan.
            if (!channels.TryGetValue(handle, out c) || attrib != BASSAttribute.BASS_ATTRIB_FREQ)
                return false;
            value = c.Freq;
            return true;
        }

        internal static Channel GetChannel(int handle)
        {
            Channel c;
            channels.TryGetValue(handle, out c);
            return c;
        }
    }
}
