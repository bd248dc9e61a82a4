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

        internal static string WriteMap(string folder)
        {
            Directory.CreateDirectory(folder);
            WriteWav(Path.Combine(folder, "audio.wav"), 12);
            string path = Path.Combine(folder, "Test Artist - Test Song (tester) [Normal].osu");
            File.WriteAllText(path, MAP);
            return path;
        }

        internal const string MAP = @"osu file format v4

[General]
AudioFilename: audio.wav
AudioLeadIn: 0
PreviewTime: -1
SampleSet: Normal

[Metadata]
Title:Test Song
Artist:Test Artist
Creator:tester
Version:Normal

[Difficulty]
HPDrainRate:5
CircleSize:4
OverallDifficulty:5
SliderMultiplier:1.4
SliderTickRate:1

[Events]
2,3000,5000

[TimingPoints]
1000,500,4,1,0

[HitObjects]
256,192,1000,1,0
100,100,2000,1,0
300,300,6000,1,0
";
    }
}
