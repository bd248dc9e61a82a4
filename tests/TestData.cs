using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace osu.Tests
{
    /// <summary>
    /// Small beatmaps written by the tests: a WAV of silence and an .osu file that uses it.
    /// </summary>
    internal static class TestData
    {
        internal static void WriteWav(string path, int seconds)
        {
            int bytes = 8000 * seconds;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray());
                w.Write(36 + bytes);
                w.Write("WAVEfmt ".ToCharArray());
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(8000);
                w.Write(8000);
                w.Write((short)1);
                w.Write((short)8);
                w.Write("data".ToCharArray());
                w.Write(bytes);
                w.Write(new byte[bytes]);
            }
        }

        internal static void WriteImage(string path, int width, int height)
        {
            using (Bitmap image = new Bitmap(width, height))
                image.Save(path, ImageFormat.Png);
        }

        /// <summary>
        /// Writes the map to "Songs/Test Artist - title" beside a silent audio.wav and returns its path.
        /// </summary>
        internal static string WriteMap(string title, string version, int seconds, string map)
        {
            string folder = "Songs/Test Artist - " + title;
            Directory.CreateDirectory(folder);
            WriteWav(Path.Combine(folder, "audio.wav"), seconds);
            string path = Path.Combine(folder, "Test Artist - " + title + " (tester) [" + version + "].osu");
            File.WriteAllText(path, map);
            return path;
        }

        /// <summary>
        /// A map by Test Artist and tester playing audio.wav; events and hitObjects are whole lines.
        /// </summary>
        internal static string Map(string title, string version, string events, string timingPoint, string hitObjects)
        {
            return string.Format(@"osu file format v4

[General]
AudioFilename: audio.wav
AudioLeadIn: 0
PreviewTime: -1
SampleSet: Normal

[Metadata]
Title:{0}
Artist:Test Artist
Creator:tester
Version:{1}

[Difficulty]
HPDrainRate:5
CircleSize:4
OverallDifficulty:5
SliderMultiplier:1.4
SliderTickRate:1

[Events]
{2}
[TimingPoints]
{3}

[HitObjects]
{4}", title, version, events, timingPoint, hitObjects);
        }

        /// <summary>
        /// The map GameHost puts in Songs, with a break from 3000 to 5000 ms.
        /// </summary>
        internal static readonly string MAP = Map("Test Song", "Normal", "2,3000,5000\n", "1000,500,4,1,0", "256,192,1000,1,0\n100,100,2000,1,0\n300,300,6000,1,0\n");
    }
}
