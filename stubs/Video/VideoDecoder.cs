// Stands in for the video decoder behind pVideo; it hands the decoding on to the ffmpeg program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace osu.GameplayElements.Events.Video
{
    /// <summary>
    /// Decodes a video file into RGBA frames of at most MaxWidth pixels across, FramesPerSecond a
    /// second, read ahead by a few frames from wherever it was last sought.
    /// </summary>
    public class VideoDecoder : IDisposable
    {
        private const int FramesPerSecond = 25;
        private const int MaxWidth = 320;
        private const int ReadAhead = 4;

        public readonly int Width;
        public readonly int Height;

        /// <summary>
        /// Length in ms.
        /// </summary>
        public readonly int Length;

        /// <summary>
        /// How many ms the frame last handed out lies behind the time asked for; -1 until a frame
        /// has been handed out since the last seek.
        /// </summary>
        public int offset = -1;

        /// <summary>
        /// Video time in ms of the frame last handed out.
        /// </summary>
        public int lastSample;

        private readonly string filename;
        private readonly Queue<KeyValuePair<int, byte[]>> frames = new Queue<KeyValuePair<int, byte[]>>();
        private Process process;

        public VideoDecoder(string filename)
        {
            this.filename = filename.Replace('\\', Path.DirectorySeparatorChar);

            Dictionary<string, string> info = new Dictionary<string, string>();
            Process probe = Run("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height:format=duration -of default=noprint_wrappers=1 \"" + this.filename + "\"");
            string line;
            while ((line = probe.StandardOutput.ReadLine()) != null)
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    info[line.Substring(0, split)] = line.Substring(split + 1);
            }
            probe.WaitForExit();

            int width = Int32.Parse(info["width"]);
            int height = Int32.Parse(info["height"]);
            Width = Math.Min(width, MaxWidth) / 2 * 2;
            Height = Math.Max(2, (int)Math.Round((double)height * Width / width / 2) * 2);
            Length = (int)(Double.Parse(info["duration"], CultureInfo.InvariantCulture) * 1000);
        }

        /// <summary>
        /// Restarts decoding at the given video time.
        /// </summary>
        public void Seek(int time)
        {
            Stop();

            int start = Math.Max(0, time);
            Process p = Run("ffmpeg", String.Format(CultureInfo.InvariantCulture,
                "-nostdin -v error -ss {0:0.000} -i \"{1}\" -an -vf fps={2},scale={3}:{4} -pix_fmt rgba -f rawvideo -",
                start / 1000.0, filename, FramesPerSecond, Width, Height));

            lock (frames)
                process = p;

            Thread reader = new Thread(() => Read(p, start));
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// The newest decoded frame at or before the given video time, or null when none has
        /// become due since the last call.
        /// </summary>
        public byte[] GetFrame(int time)
        {
            lock (frames)
            {
                byte[] frame = null;
                while (frames.Count > 0 && frames.Peek().Key <= time)
                {
                    KeyValuePair<int, byte[]> f = frames.Dequeue();
                    lastSample = f.Key;
                    frame = f.Value;
                }

                if (frame != null)
                    Monitor.PulseAll(frames);
                if (frame != null || offset != -1)
                    offset = time - lastSample;

                return frame;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Stop()
        {
            lock (frames)
            {
                if (process != null && !process.HasExited)
                    process.Kill();
                process = null;
                offset = -1;
                frames.Clear();
                Monitor.PulseAll(frames);
            }
        }

        private void Read(Process p, int start)
        {
            Stream output = p.StandardOutput.BaseStream;
            int size = Width * Height * 4;

            for (int i = 0; ; i++)
            {
                byte[] frame = new byte[size];
                int read = 0, count;
                while (read < size && (count = output.Read(frame, read, size - read)) > 0)
                    read += count;
                if (read < size)
                    return;

                lock (frames)
                {
                    while (process == p && frames.Count >= ReadAhead)
                        Monitor.Wait(frames);
                    if (process != p)
                        return;
                    frames.Enqueue(new KeyValuePair<int, byte[]>(start + i * 1000 / FramesPerSecond, frame));
                }
            }
        }

        private static Process Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            return Process.Start(info);
        }
    }
}
