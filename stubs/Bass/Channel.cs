// Stands in for a channel of the audio device library: a silent clock that runs over the length of its file.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

namespace Un4seen.Bass
{
    internal class Channel
    {
        internal readonly double Length;
        internal readonly float Frequency;
        internal readonly int Chans;
        internal readonly string Title;
        internal readonly string Artist;
        internal float Freq;
        internal bool Paused;
        private double position;
        private readonly Stopwatch clock = new Stopwatch();

        internal Channel(double length, float frequency, int chans, string title, string artist)
        {
            Length = length;
            Frequency = Freq = frequency;
            Chans = chans;
            Title = title ?? "";
            Artist = artist ?? "";
        }

        internal Channel(Channel c)
            : this(c.Length, c.Frequency, c.Chans, c.Title, c.Artist)
        {
        }

        /// <summary>
        /// Seconds into the file. While playing it runs at Freq/Frequency of real time and stops at the end.
        /// </summary>
        internal double Position
        {
            get
            {
                if (clock.IsRunning)
                {
                    double now = position + clock.Elapsed.TotalSeconds * Freq / Frequency;
                    if (now < Length)
                        return now;
                    position = Length;
                    clock.Reset();
                }
                return position;
            }
            set
            {
                position = value;
                if (clock.IsRunning)
                    clock.Restart();
            }
        }

        /// <summary>
        /// Only playing, paused or stopped are ever reported; the library also has a stalled state
        /// for a stream that runs short of data, which this silent clock can never reach, since it
        /// buffers nothing.
        /// </summary>
        internal BASSActive State
        {
            get { return Position < Length && clock.IsRunning ? BASSActive.BASS_ACTIVE_PLAYING : Paused ? BASSActive.BASS_ACTIVE_PAUSED : BASSActive.BASS_ACTIVE_STOPPED; }
        }

        /// <summary>
        /// Counts 2 bytes per sample per channel, which is the library's default 16-bit format; the
        /// library's float sample format, at 4 bytes per sample, has no counterpart here. For
        /// example, 44100 Hz stereo gives 44100 × 2 × 2 = 176400 bytes per second.
        /// </summary>
        internal long BytesPerSecond
        {
            get { return (long)Frequency * Chans * 2; }
        }

        internal void Play(bool restart)
        {
            double p = Position;
            if (restart || p >= Length)
                p = 0;
            position = p;
            Paused = false;
            clock.Restart();
        }

        internal bool Pause()
        {
            if (!clock.IsRunning)
                return false;
            position = Position;
            clock.Reset();
            Paused = true;
            return true;
        }

        internal void Stop()
        {
            position = Position;
            clock.Reset();
            Paused = false;
        }

        internal void SetFrequency(float freq)
        {
            Position = Position;
            Freq = freq;
        }

        /// <summary>
        /// Reads the length, rate and tags of a WAV, OGG or MP3 file (told apart by content); null when it cannot.
        /// </summary>
        internal static Channel FromFile(string file)
        {
            try
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    byte[] head = new byte[4];
                    fs.Read(head, 0, 4);
                    fs.Position = 0;
                    string magic = Encoding.ASCII.GetString(head);
                    if (magic == "RIFF")
                        return FromWave(new BinaryReader(fs));
                    if (magic == "OggS")
                        using (VorbisReader r = new VorbisReader(fs, false))
                            return new Channel(r.TotalTime.TotalSeconds, r.SampleRate, r.Channels, r.Tags.Title, r.Tags.Artist);

                    string title, artist;
                    ReadId3(fs, out title, out artist);
                    fs.Position = 0;
                    using (MpegFile m = new MpegFile(fs))
                        return m.SampleRate > 0 ? new Channel(m.Duration.TotalSeconds, m.SampleRate, m.Channels, title, artist) : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Channel FromWave(BinaryReader br)
        {
            Stream s = br.BaseStream;
            s.Position = 12;
            int chans = 0, rate = 0, byteRate = 0;
            while (s.Position + 8 <= s.Length)
            {
                string id = Encoding.ASCII.GetString(br.ReadBytes(4));
                int size = br.ReadInt32();
                long next = s.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    br.ReadInt16();
                    chans = br.ReadInt16();
                    rate = br.ReadInt32();
                    byteRate = br.ReadInt32();
                }
                else if (id == "data" && byteRate > 0)
                    return new Channel((double)size / byteRate, rate, chans, null, null);
                s.Position = next;
            }
            return null;
        }

        /// <summary>
        /// Title and artist from an ID3v2.3/2.4 tag at the start, else from an ID3v1 tag at the end.
        /// </summary>
        private static void ReadId3(Stream s, out string title, out string artist)
        {
            title = artist = null;
            byte[] h = new byte[10];
            s.Read(h, 0, 10);
            if (h[0] == 'I' && h[1] == 'D' && h[2] == '3' && h[3] >= 3)
            {
                byte[] tag = new byte[(h[6] << 21) | (h[7] << 14) | (h[8] << 7) | h[9]];
                s.Read(tag, 0, tag.Length);
                for (int i = 0; i + 10 <= tag.Length && tag[i] != 0;)
                {
                    string id = Encoding.ASCII.GetString(tag, i, 4);
                    int len = h[3] == 4
                        ? (tag[i + 4] << 21) | (tag[i + 5] << 14) | (tag[i + 6] << 7) | tag[i + 7]
                        : (tag[i + 4] << 24) | (tag[i + 5] << 16) | (tag[i + 6] << 8) | tag[i + 7];
                    if (len <= 0 || i + 10 + len > tag.Length)
                        break;
                    if (id == "TIT2")
                        title = Id3Text(tag, i + 10, len);
                    else if (id == "TPE1")
                        artist = Id3Text(tag, i + 10, len);
                    i += 10 + len;
                }
            }
            if (title != null || s.Length < 128)
                return;
            byte[] v1 = new byte[128];
            s.Seek(-128, SeekOrigin.End);
            s.Read(v1, 0, 128);
            if (v1[0] != 'T' || v1[1] != 'A' || v1[2] != 'G')
                return;
            Encoding latin1 = Encoding.GetEncoding(28591);
            title = latin1.GetString(v1, 3, 30).TrimEnd('\0', ' ');
            artist = latin1.GetString(v1, 33, 30).TrimEnd('\0', ' ');
        }

        private static string Id3Text(byte[] b, int start, int len)
        {
            int skip = 1;
            Encoding e = Encoding.GetEncoding(28591);
            if (b[start] == 1 && len >= 3)
            {
                skip = 3;
                e = b[start + 1] == 0xFE ? Encoding.BigEndianUnicode : Encoding.Unicode;
            }
            else if (b[start] == 2)
                e = Encoding.BigEndianUnicode;
            else if (b[start] == 3)
                e = Encoding.UTF8;
            return e.GetString(b, start + skip, len - skip).TrimEnd('\0');
        }
    }
}
