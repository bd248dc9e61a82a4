/*
 * Tests of how song files become the song list. The tests cover importing .osz archives into
 * Songs, reading the header of an .osu file, grouping the list by date or by artist, and
 * type-to-search on song selection. Each test writes its files to disk with TestData, File and
 * SharpZipLib's FastZip, then switches modes with ChangeModeAndWait so that entering song
 * selection does the import, or calls BeatmapManager and BeatmapTreeManager directly inside
 * game.Do. It then checks the resulting Beatmap fields and menu rows. Every test that swaps
 * BeatmapAvailable, the sort mode or the mode puts it back afterwards, often in a finally block,
 * because the library and the GameHost are shared with the other tests of the "Game" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.GameModes;
using osu.GameplayElements.Beatmaps;
using Xunit;

namespace osu.Tests
{
    /// <summary>
    /// xUnit keeps the classes of this collection from running side by side, so the shared Songs
    /// folder and the staging folder are never used by two tests at once.
    /// </summary>
    [Collection("Game")]
    public class BeatmapTests
    {
        private readonly GameHost game;

        public BeatmapTests(GameHost game)
        {
            this.game = game;
        }

        /// <summary>
        /// One difficulty of a set: artist, title, creator, version, and one value for HP, CS and OD.
        /// </summary>
        private const string SET_MAP = "osu file format v4\n\n[General]\nAudioFilename: audio.wav\n\n[Metadata]\nTitle:{1}\nArtist:{0}\nCreator:{2}\nVersion:{3}\n\n" +
                                       "[Difficulty]\nHPDrainRate:{4}\nCircleSize:{4}\nOverallDifficulty:{4}\nSliderMultiplier:1.4\nSliderTickRate:1\n\n" +
                                       "[TimingPoints]\n1000,500,4,1,0\n\n[HitObjects]\n256,192,1000,1,0\n";

        /// <summary>
        /// The archive lands in Songs as GameBase.AcceptNewFile moves it there; song selection then
        /// files it in a folder named after its songs and selects the newest map.
        /// </summary>
        [Fact]
        public void ImportedOszIsFiledUnderItsSongNameListedAndSelected()
        {
            // The test starts from Menu so that the switch to SelectPlay below is a real mode
            // change, and that change is what picks up the archive.
            game.ChangeModeAndWait(GameStates.Menu);
            // Staging is a full path. Its contents are zipped and then deleted, so only the
            // archive is left for the game to find.
            string staging = Path.GetFullPath("osz-staging");
            Directory.CreateDirectory(staging);
            TestData.WriteWav(Path.Combine(staging, "audio.wav"), 1);
            // Both difficulties share one artist, title and creator, so they belong to one set.
            // Only the version and the difficulty value differ (2 for Easy, 8 for Hard).
            File.WriteAllText(Path.Combine(staging, "Zip Artist - Zip Song (packer) [Easy].osu"), string.Format(SET_MAP, "Zip Artist", "Zip Song", "packer", "Easy", 2));
            File.WriteAllText(Path.Combine(staging, "Zip Artist - Zip Song (packer) [Hard].osu"), string.Format(SET_MAP, "Zip Artist", "Zip Song", "packer", "Hard", 8));
            // In FastZip.CreateZip, false means no recursion, so only the files at the top of
            // staging go into the archive. The null filter takes all of them.
            new FastZip().CreateZip("Songs/12345 upload.osz", staging, false, null);
            Directory.Delete(staging, true);

            game.ChangeModeAndWait(GameStates.SelectPlay);

            // After the import, neither the archive nor the _tmp folder it was unpacked into may
            // remain in Songs.
            Assert.False(File.Exists("Songs/12345 upload.osz"));
            Assert.False(Directory.Exists("Songs/_tmp"));
            game.Do(() =>
            {
                List<Beatmap> imported = BeatmapManager.BeatmapAvailable.FindAll(b => b.Title == "Zip Song");
                // The difficulties must be listed in the order Easy, then Hard.
                Assert.Equal(new[] { "Easy", "Hard" }, imported.ConvertAll(b => b.Version).ToArray());
                foreach (Beatmap b in imported)
                {
                    // The folder name comes from the maps' artist and title, "Zip Artist - Zip
                    // Song", not from the archive name "12345 upload".
                    Assert.Equal("Zip Artist - Zip Song", Path.GetFileName(b.ContainingFolder));
                    // AudioFilename must point at the moved audio file on disk, not just at its
                    // bare name.
                    Assert.True(File.Exists(b.AudioFilename));
                    Assert.Equal("packer", b.Creator);
                    // Each imported map's checksum is recorded in GameBase.NewFiles.
                    Assert.Contains(b.BeatmapChecksum, GameBase.NewFiles);
                }
                Assert.Contains(BeatmapManager.Current, imported);
            });
            game.ChangeModeAndWait(GameStates.Menu);
        }

        /// <summary>
        /// Zips a one-map set (plus any further staged files) into Songs as an archive to import.
        /// </summary>
        private static void WriteOsz(string archive, string title, params string[] extraFiles)
        {
            // This uses the same staging folder as the test above. That is possible only because
            // the tests run one at a time and each one deletes the folder.
            string staging = Path.GetFullPath("osz-staging");
            Directory.CreateDirectory(staging);
            TestData.WriteWav(Path.Combine(staging, "audio.wav"), 1);
            File.WriteAllText(Path.Combine(staging, "Easy.osu"), string.Format(SET_MAP, "Zip Artist", title, "packer", "Easy", 2));
            foreach (string file in extraFiles)
            {
                // For an extra file such as "sb/bg.png", this creates staging/sb first. Each extra
                // file holds its own relative path as text.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(staging, file)));
                File.WriteAllText(Path.Combine(staging, file), file);
            }
            // Here recursion is on, so subfolders such as sb are zipped along with the top-level
            // files.
            new FastZip().CreateZip(Path.Combine("Songs", archive), staging, true, null);
            Directory.Delete(staging, true);
        }

        [Fact]
        public void ArchiveOverAnExistingSongFolderMovesItsSubfoldersToo()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // The song folder exists before the import. The archive's contents must be merged into
            // it, subfolder included, instead of the import failing or being filed elsewhere.
            Directory.CreateDirectory("Songs/Zip Artist - Sub Song");
            WriteOsz("sub.osz", "Sub Song", "sb/bg.png");
            try
            {
                game.ChangeModeAndWait(GameStates.SelectPlay);

                Assert.True(File.Exists("Songs/Zip Artist - Sub Song/Easy.osu"));
                Assert.True(File.Exists("Songs/Zip Artist - Sub Song/sb/bg.png"));
                Assert.False(Directory.Exists("Songs/_tmp"));
                Assert.False(File.Exists("Songs/sub.osz"));
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
                // The folder is deleted after switching to Menu, so the song list is no longer on
                // screen when its files go.
                Directory.Delete("Songs/Zip Artist - Sub Song", true);
            }
        }

        /// <summary>
        /// A file that has the song folder's name stops the move; the archive then stays to be imported again.
        /// </summary>
        [Fact]
        public void ArchiveWhoseFilesCannotBeMovedIsKept()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // The file takes the exact name the song folder would get, so the folder cannot be
            // created there.
            File.WriteAllText("Songs/Zip Artist - Kept Song", "");
            WriteOsz("kept.osz", "Kept Song");
            try
            {
                game.ChangeModeAndWait(GameStates.SelectPlay);

                // When the move fails, the archive stays where it was.
                Assert.True(File.Exists("Songs/kept.osz"));
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
                File.Delete("Songs/Zip Artist - Kept Song");
                File.Delete("Songs/kept.osz");
                // The test does not assert whether _tmp is left behind, so cleanup deletes it only
                // if it is there.
                if (Directory.Exists("Songs/_tmp"))
                    Directory.Delete("Songs/_tmp", true);
            }
        }

        /// <summary>
        /// A map changed an hour ago is Today's; one changed yesterday, half of today's hours before this time of day, is Yesterday's.
        /// </summary>
        [Fact]
        public void DateSortFilesYesterdaysMapUnderYesterday()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // The sort mode is read before the swap so it can be restored after SortTree has
            // switched it to Date.
            TreeSortMode sortMode = game.Do(() => BeatmapTreeManager.CurrentSortMode);
            game.Do(() =>
            {
                List<Beatmap> available = BeatmapManager.BeatmapAvailable;
                // An empty list replaces the library, so only the two maps built below are sorted.
                BeatmapManager.BeatmapAvailable = new List<Beatmap>();
                try
                {
                    // The second date is yesterday, moved back by half of the local time elapsed
                    // today. At 14:00 that is yesterday minus 7 h, which is yesterday at 07:00.
                    // Halving keeps the result after yesterday's midnight.
                    foreach (DateTime modified in new[] { DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddDays(-1).AddTicks(-(DateTime.Now - DateTime.Today).Ticks / 2) })
                    {
                        // These maps exist only in memory. BeatmapPresent and a title made unique
                        // by its sortable timestamp are all the date sort needs.
                        Beatmap b = new Beatmap();
                        b.BeatmapPresent = true;
                        b.DateModified = modified;
                        b.SortTitle = b.DisplayTitle = "Changed " + modified.ToString("s");
                        BeatmapManager.BeatmapAvailable.Add(b);
                    }
                    BeatmapTreeManager.SortTree(TreeSortMode.Date, false);

                    // Each group header gives its count ("1 item" in the singular) and is followed
                    // by its map, with Today before Yesterday.
                    Assert.Equal(new[] { "Today (1 item)", BeatmapManager.BeatmapAvailable[0].DisplayTitle, "Yesterday (1 item)", BeatmapManager.BeatmapAvailable[1].DisplayTitle },
                                 BeatmapTreeManager.MenuItems.ConvertAll(m => m.Name).ToArray());
                }
                finally
                {
                    // The library and the sort mode are put back even if an assertion fails,
                    // because later tests use both.
                    BeatmapManager.BeatmapAvailable = available;
                    BeatmapTreeManager.CurrentSortMode = sortMode;
                }
            });
        }

        /// <summary>
        /// A v3 file: two-field timing points, breaks inside the play, every object kind.
        /// </summary>
        private const string HEADERS = @"osu file format v3

[General]
AudioFilename: song.mp3
AudioLeadIn: 500
PreviewTime: 1500
Countdown: 0
SampleSet: Soft

[Metadata]
Title:Reading Song
Artist:Reader
Creator:someone
Version:Insane

[Difficulty]
HPDrainRate:7
CircleSize:3
OverallDifficulty:8
SliderMultiplier:1.8
SliderTickRate:2

[Events]
0,0,bg.jpg
2,10000,14000
2,20000,21000

[TimingPoints]
500,400
30000,300

[HitObjects]
100,100,1000,1,0
200,200,5000,2,0,B|300:200,1,100
256,192,8000,8,0,9000
100,100,25000,5,0
200,200,31000,6,0,B|300:200,1,100
";

        [Fact]
        public void OsuFileHeadersTimingObjectsAndDrainTimeAreRead()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            Directory.CreateDirectory("headers");
            File.WriteAllText("headers/full.osu", HEADERS);
            // Removing both lines leaves blank lines in their place, so that file has neither an
            // artist nor a title.
            File.WriteAllText("headers/untitled.osu", HEADERS.Replace("Artist:Reader", "").Replace("Title:Reading Song", ""));
            File.WriteAllText("headers/noartist.osu", HEADERS.Replace("Artist:Reader", ""));

            game.Do(() =>
            {
                Beatmap b = new Beatmap();
                // ContainingFolder is what the audio file name is joined to in the check below.
                b.ContainingFolder = "headers";
                b.Filename = "headers/full.osu";
                BeatmapManager.ProcessHeaders(b);

                Assert.True(b.BeatmapPresent);
                Assert.Equal(3, b.BeatmapVersion);
                // The bare name "song.mp3" from [General] is read as a path inside the map's
                // folder.
                Assert.Equal(Path.Combine("headers", "song.mp3"), b.AudioFilename);
                Assert.Equal(new[] { 500, 1500 }, new[] { b.AudioLeadIn, b.PreviewTime });
                // "Countdown: 0" is read as false.
                Assert.False(b.Countdown);
                Assert.Equal(SampleSet.Soft, b.DefaultSampleSet);
                Assert.Equal(new[] { 7, 3, 8 }, new[] { b.DifficultyHpDrainRate, b.DifficultyCircleSize, b.DifficultyOverall });
                Assert.Equal(new[] { 1.8, 2 }, new[] { b.DifficultySliderMultiplier, b.DifficultySliderTickRate });
                // The sort title is "Artist - Title". The display titles add the version in
                // brackets, with and without the artist.
                Assert.Equal("Reader - Reading Song", b.SortTitle);
                Assert.Equal("Reader - Reading Song [Insane]", b.DisplayTitle);
                Assert.Equal("Reading Song [Insane]", b.DisplayTitleNoArtist);

                // The map has two timing points. The BPM comes from the first, 400 ms beat: 60000
                // / 400 = 150.
                Assert.Equal(2, b.TimingPoints.Count);
                Assert.Equal(150.0, b.BeatsPerMinute);
                // The types are 1 (circle), 2 (slider), 8 (spinner), then 5 and 6, which are a
                // circle and a slider with the new-combo bit 4 set. That makes 2 circles, 2
                // sliders and 1 spinner, 5 objects in all.
                Assert.Equal(new[] { 2, 2, 1, 5 }, new[] { b.countNormal, b.countSlider, b.countSpinner, b.ObjectCount });
                // Drain runs from the first object at 1000 ms to the last at 31000 ms, which is
                // 30000 ms. The breaks at 10000–14000 (4000 ms) and 20000–21000 (1000 ms) are
                // taken out, leaving 25000 ms, or 25 s.
                Assert.Equal(25, b.DrainLength);
                // TotalLength is the start time of the last object, 31000 ms.
                Assert.Equal(31000, b.TotalLength);

                Beatmap noArtist = new Beatmap();
                noArtist.Filename = "headers/noartist.osu";
                BeatmapManager.ProcessHeaders(noArtist);
                // Without an artist, both titles drop the "Reader - " prefix.
                Assert.Equal("Reading Song", noArtist.SortTitle);
                Assert.Equal("Reading Song [Insane]", noArtist.DisplayTitle);

                Beatmap untitled = new Beatmap();
                untitled.Filename = "headers/untitled.osu";
                BeatmapManager.ProcessHeaders(untitled);
                // With neither an artist nor a title, both titles fall back to the file name.
                Assert.Equal("untitled.osu", untitled.SortTitle);
                Assert.Equal("untitled.osu", untitled.DisplayTitle);
            });
        }

        [Fact]
        public void SongListGroupsASetUnderOneClosedHeaderAndSearchFiltersIt()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            string root = "Songs/Test Sets";
            // The four maps are two difficulties of one Alpha Band set, one Beta map and one "9
            // Lives" map. Each entry gives the artist, title, version and difficulty value.
            foreach (string[] map in new[]
                                     {
                                         new[] { "Alpha Band", "First", "Hard", "6" }, new[] { "Alpha Band", "First", "Easy", "2" },
                                         new[] { "Beta", "Second", "Normal", "4" }, new[] { "9 Lives", "Third", "Normal", "4" }
                                     })
            {
                string folder = Path.Combine(root, map[0] + " - " + map[1]);
                Directory.CreateDirectory(folder);
                TestData.WriteWav(Path.Combine(folder, "audio.wav"), 1);
                File.WriteAllText(Path.Combine(folder, map[2] + ".osu"), string.Format(SET_MAP, map[0], map[1], "mapper", map[2], map[3]));
            }
            // This folder holds only an empty mp3 and no .osu file.
            Directory.CreateDirectory("audio only");
            File.WriteAllText("audio only/track.mp3", "");

            TreeSortMode sortMode = game.Do(() => BeatmapTreeManager.CurrentSortMode);
            game.Do(() =>
            {
                List<Beatmap> available = BeatmapManager.BeatmapAvailable;
                BeatmapManager.BeatmapAvailable = new List<Beatmap>();
                try
                {
                    BeatmapTreeLevel level = new BeatmapTreeLevel("Root", null);
                    BeatmapManager.ProcessFolder(root, level);
                    BeatmapManager.ProcessFolder("audio only", level);
                    // The count of 5 is the four maps plus one entry for the audio-only folder.
                    // That entry does not appear among the artist rows checked below.
                    Assert.Equal(5, BeatmapManager.BeatmapAvailable.Count);
                    // Grouping by artist puts the digit-led artist under "0-9" and the rest under
                    // their first letter, each header with its count.
                    BeatmapTreeManager.SortTree(TreeSortMode.Artist, false);

                    List<MenuItem> items = BeatmapTreeManager.MenuItems;
                    Assert.Equal(new[]
                    {
                        "0-9 (1 item)", "9 Lives - Third [Normal]",
                        "A (2 items)", "Alpha Band - First [Easy]", "Alpha Band - First [Hard]",
                        "B (1 item)", "Beta - Second [Normal]"
                    }, items.ConvertAll(m => m.Name).ToArray());
                    MenuItem header = items[2];
                    // The "A" header owns both Alpha Band rows as its children.
                    Assert.Equal(new[] { items[3], items[4] }, header.Children.ToArray());
                    Assert.True(header.ChildrenHidden);
                    // Only headers (level 0) are visible. Every map row starts hidden, under its
                    // closed header.
                    Assert.All(items, m => Assert.Equal(m.Level > 0, m.Hidden));
                    // In this data, the two rows of the two-difficulty set get orange and the
                    // single maps get crimson.
                    Assert.Equal(new[] { MenuItem.crimson, MenuItem.orange, MenuItem.orange, MenuItem.crimson },
                                 new[] { 1, 3, 4, 6 }.Select(i => items[i].SpriteCollection[0].StartColour));
                }
                finally
                {
                    BeatmapManager.BeatmapAvailable = available;
                    // The sort is set to Artist instead of being restored here. Escape in the
                    // search below is expected to return to Artist, so the mode must be known. The
                    // saved mode is restored only at the very end.
                    BeatmapTreeManager.CurrentSortMode = TreeSortMode.Artist;
                }
                // Scanning again after the swap means song selection opens with a library that
                // also holds the maps written above.
                BeatmapManager.ProcessBeatmaps();
            });

            game.ChangeModeAndWait(GameStates.SelectPlay);
            try
            {
                game.Do(() =>
                {
                    SongSelectionMenu screen = (SongSelectionMenu)GameBase.running;
                    // The key-repeat handler is private, so it is found by reflection and called
                    // with a null sender, the key, and true.
                    MethodInfo key = typeof(SongSelectionMenu).GetMethod("GameBase_OnKeyRepeat", BindingFlags.NonPublic | BindingFlags.Instance);
                    // The keys spell "test song".
                    foreach (Keys k in new[] { Keys.T, Keys.E, Keys.S, Keys.T, Keys.Space, Keys.S, Keys.O, Keys.N, Keys.G })
                        key.Invoke(screen, new object[] { null, k, true });

                    // Typing switches the tree to the All sort.
                    Assert.Equal(TreeSortMode.All, BeatmapTreeManager.CurrentSortMode);
                    List<MenuItem> rows = BeatmapTreeManager.MenuItems.FindAll(m => m.Beatmap != null);
                    Assert.Contains(rows, m => m.Beatmap.Title == "Test Song" && !m.Hidden);
                    // A row is hidden exactly when its lower-cased sort title does not contain
                    // "test song".
                    Assert.All(rows, m => Assert.Equal(!m.Beatmap.SortTitle.ToLower().Contains("test song"), m.Hidden));
                    // The search also makes the first map titled "Test Song" the current map.
                    Assert.Equal("Test Song", BeatmapManager.Current.Title);

                    // Escape clears the search and brings back the Artist sort set above.
                    key.Invoke(screen, new object[] { null, Keys.Escape, true });
                    Assert.Equal(TreeSortMode.Artist, BeatmapTreeManager.CurrentSortMode);
                });
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
                // The sort mode saved at the start is restored only after leaving song selection.
                game.Do(() => BeatmapTreeManager.CurrentSortMode = sortMode);
            }
        }
    }
}
