/*
 * Builds the flat song-selection list from the loaded beatmaps for a chosen sort mode. SortTree
 * sorts the shared BeatmapManager.BeatmapAvailable list in place. It then fills the static
 * MenuItems list with level-0 heading items, each followed directly by its level-1 beatmap items,
 * which are mostly created hidden. Finally it gathers every item's sprites into TreeSprites and
 * tints maps that share a mapset with a neighbouring row. VisibleCount and GetVisibleIndexOf read
 * MenuItems, so SortTree must have run before either is used, while drawDepth is reset by each
 * sort and raised step by step through IncreaseDepth.
 */
#region Using Directives
using System;

using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using osu.Audio;
#endregion

namespace osu.GameplayElements.Beatmaps
{
    /// <summary>
    /// Holds only static members, so there is one tree at a time and each SortTree call replaces it
    /// wholesale.
    /// </summary>
    class BeatmapTreeManager
    {
        #region Fields
        /// <summary>
        /// Records the mode of the last SortTree call; None until the first call.
        /// </summary>
        internal static TreeSortMode CurrentSortMode = TreeSortMode.None;
        /// <summary>
        /// Depth value shared with the tree's drawing; SortTree puts it back to 0.6 and
        /// IncreaseDepth raises it in tiny steps.
        /// </summary>
        internal static float drawDepth = 0.6f;

        internal static BeatmapTreeLevel Root = new BeatmapTreeLevel("Root", null);
        /// <summary>
        /// Flat list in display order: a level-0 heading, named with its item count, is followed at
        /// once by its level-1 beatmap items. Null until SortTree first runs, and a new list after
        /// each run, so references held from before a sort point at the old tree.
        /// </summary>
        public static List<MenuItem> MenuItems;

        /// <summary>
        /// Every item's SpriteCollection, concatenated in MenuItems order; rebuilt by each SortTree
        /// call.
        /// </summary>
        public static List<osu.Graphics.Sprites.pSprite> TreeSprites;
        #endregion

        /// <summary>
        /// Counts items whose Hidden flag is false. Throws a NullReferenceException if read before
        /// SortTree has assigned MenuItems.
        /// </summary>
        internal static int VisibleCount
        {
            get
            {
                return MenuItems.FindAll(delegate(MenuItem m) { return !m.Hidden; }).Count;
            }
        }

        /// <summary>
        /// Returns m's position among visible items by counting the non-hidden items before m's
        /// first occurrence; m's own Hidden flag is not checked. Example: for [A visible, B hidden,
        /// C visible, m] the loop stops at m with visible = 2.
        /// </summary>
        internal static int GetVisibleIndexOf(MenuItem m)
        {
            int visible = 0;
            // The loop stops at m or at the end of the list; in the second case the count covers
            // the whole list, which is why the Contains check below decides the result.
            for (int i = 0; i < MenuItems.Count && MenuItems[i] != m; i++)
                if (!MenuItems[i].Hidden)
                    visible++;

            // When m is absent the result is -1.
            if (MenuItems.Contains(m)) return visible;
            return -1;
        }

        /// <summary>
        /// Sorts the entire tree based on a given mode.
        /// </summary>
        /// <param name="mode">The enum of TreeSortMode which will be applied.</param>
        /// <param name="displayAll">Should inaccessible maps be displayed?</param>
        internal static void SortTree(TreeSortMode mode, bool displayAll)
        {
            // The mode is recorded first, even for a value the switch has no case for; such a mode
            // leaves MenuItems and TreeSprites empty.
            BeatmapTreeManager.CurrentSortMode = mode;

            // Fresh lists drop every item and sprite of the previous tree; nothing is reused
            // between sorts.
            TreeSprites = new List<osu.Graphics.Sprites.pSprite>();
            MenuItems = new List<MenuItem>();

            // Back to the starting depth so IncreaseDepth steps taken on an earlier tree do not
            // pile up.
            drawDepth = 0.6f;

            MenuItem m;

            // Each case sorts BeatmapAvailable in place, so its new order outlives this call, and
            // then adds headings and items to MenuItems in that order; items inside a heading
            // therefore follow the comparer of their case.
            switch (mode)
            {
                case TreeSortMode.Artist:
                    {
                        // Sorts by SortTitle, then Creator, then raw star rating, while the
                        // headings below group by the first character of Artist.
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            // Every comparer in this method pushes maps whose BeatmapPresent is
                            // false to the end before comparing any key. Two absent maps compare
                            // equal, so the relative order of absent maps is not fixed.
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            // Each key decides only when the earlier ones tie; equal SortTitle and
                            // Creator fall through to the star rating.
                            int result = b1.SortTitle.CompareTo(b2.SortTitle);
                            if (result == 0)
                            {
                                result = b1.Creator.CompareTo(b2.Creator);
                                if (result == 0)
                                    return b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                                return result;
                            }
                            return result;
                        });

                        AddTopItems();

                        // Working copy of all maps. Maps claimed by a heading are removed from it,
                        // and whatever is left goes to AddOtherItems.
                        List<Beatmap> beatmaps = new List<Beatmap>();
                        beatmaps.AddRange(BeatmapManager.BeatmapAvailable);

                        m = new MenuItem("0-9", 0);

                        // The Artist != "" test guards the index into Artist[0]. Char.IsNumber
                        // accepts any Unicode numeric character, not only the ASCII digits.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(s => s.Artist != "" && Char.IsNumber(s.Artist[0])))
                        {
                            // Level 1 with the heading as parent, created hidden so the heading
                            // starts collapsed.
                            MenuItem temp = new MenuItem(b, 1, m);
                            // Removal happens before the BeatmapPresent/displayAll check, so a map
                            // left out here is also kept out of Other and Unmapped.
                            if (beatmaps.Contains(b))
                                beatmaps.Remove(b);

                            temp.Hidden = true;
                            // Maps whose files are absent are listed only when displayAll is set,
                            // and the heading count below counts only listed maps.
                            if (b.BeatmapPresent || displayAll)
                                m.Children.Add(temp);
                        }

                        int count = m.Children.Count;
                        // Empty headings are dropped entirely, so no heading ever shows zero
                        // items.
                        if (count > 0)
                        {
                            // Example: 3 children turn the name into "0-9 (3 items)"; 1 child
                            // gives "0-9 (1 item)".
                            m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                            MenuItems.Add(m);
                            MenuItems.AddRange(m.Children);
                        }

                        // Codes 65 to 90 are 'A' to 'Z', giving one heading per letter in
                        // alphabetical order after 0-9.
                        for (int i = 65; i <= 90; i++)
                        {
                            string s = ((char)i).ToString();

                            m = new MenuItem(s, 0);

                            // Case-insensitive prefix match, so an artist "abc" lands under A.
                            // Artists starting with a digit already went to 0-9; artists starting
                            // with punctuation, for example, match no heading and stay in the
                            // working copy.
                            foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(bm => bm.Artist.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                MenuItem temp = new MenuItem(b, 1, m);
                                if (beatmaps.Contains(b))
                                    beatmaps.Remove(b);

                                temp.Hidden = true;
                                if (b.BeatmapPresent || displayAll)
                                    m.Children.Add(temp);
                            }
                            count = m.Children.Count;
                            if (count > 0)
                            {
                                m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                                MenuItems.Add(m);
                                MenuItems.AddRange(m.Children);
                            }
                        }

                        // Leftover maps, those no heading claimed, become the Unmapped and Other
                        // groups at the end of the list.
                        AddOtherItems(beatmaps, displayAll);
                        break;
                    }

                case TreeSortMode.Title:
                    {
                        // Keys in order: Title, Artist, Creator, raw stars. Unlike the Artist case
                        // this compares Title rather than SortTitle.
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            // The else-return chain hands back the first nonzero comparison, so
                            // later keys only break ties.
                            int result = b1.Title.CompareTo(b2.Title);
                            if (result == 0)
                                result = b1.Artist.CompareTo(b2.Artist);
                            else return result;

                            if (result == 0)
                                result = b1.Creator.CompareTo(b2.Creator);
                            else return result;

                            if (result == 0)
                                result = b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                            else return result;

                            return result;
                        });

                        AddTopItems();

                        List<Beatmap> beatmaps = new List<Beatmap>();
                        beatmaps.AddRange(BeatmapManager.BeatmapAvailable);

                        m = new MenuItem("0-9", 0);

                        // Same grouping as the Artist case, keyed on the first character of Title
                        // instead.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(s => s.Title != "" && Char.IsNumber(s.Title[0])))
                        {
                            MenuItem temp = new MenuItem(b, 1, m);
                            if (beatmaps.Contains(b))
                                beatmaps.Remove(b);

                            temp.Hidden = true;
                            if (b.BeatmapPresent || displayAll)
                                m.Children.Add(temp);
                        }

                        int count = m.Children.Count;
                        if (count > 0)
                        {
                            m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                            MenuItems.Add(m);
                            MenuItems.AddRange(m.Children);
                        }

                        for (int i = 65; i <= 90; i++)
                        {
                            var s = ((char)i).ToString();

                            m = new MenuItem(s, 0);

                            // Titles are matched case-insensitively against each letter; titles
                            // claimed by neither a letter nor 0-9 fall through to AddOtherItems.
                            foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(bm => bm.Title.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                MenuItem temp = new MenuItem(b, 1, m);
                                if (beatmaps.Contains(b))
                                    beatmaps.Remove(b);

                                temp.Hidden = true;
                                if (b.BeatmapPresent || displayAll)
                                    m.Children.Add(temp);
                            }

                            count = m.Children.Count;
                            if (count > 0)
                            {
                                m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                                MenuItems.Add(m);
                                MenuItems.AddRange(m.Children);
                            }
                        }

                        AddOtherItems(beatmaps, displayAll);
                        break;
                    }

                case TreeSortMode.Creator:
                    // Sorts by Creator, then SortTitle, then stars, so creator headings come out
                    // in the order each creator's first map appears in the sorted list.
                    BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                    {
                        if (ReferenceEquals(b1, b2))
                            return 0;
                        if (!b1.BeatmapPresent)
                            return b2.BeatmapPresent ? 1 : 0;
                        if (!b2.BeatmapPresent)
                            return -1;

                        int result = b1.Creator.CompareTo(b2.Creator);
                        if (result == 0)
                            result = b1.SortTitle.CompareTo(b2.SortTitle);
                        else return result;

                        if (result == 0)
                            result = b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                        else return result;

                        return result;
                    }); AddTopItems();
                    // Distinct creator names in sorted order. Every map matches one of these
                    // names, so this mode has no leftover group and does not call AddOtherItems.
                    List<string> creators = new List<string>();

                    foreach (Beatmap b in BeatmapManager.BeatmapAvailable)
                    {
                        // One heading per creator whatever the case of its spellings, as membership
                        // below ignores case; the first spelling names it.
                        if (!creators.Exists(c => c.ToLowerInvariant() == b.Creator.ToLowerInvariant()))
                            creators.Add(b.Creator);
                    }

                    foreach (string creator in creators)
                    {
                        m = new MenuItem(creator, 0);

                        // Case-insensitive match, so "Foo" and "foo" maps share the heading named
                        // by whichever spelling came first, and no map is listed under two
                        // creators.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(s => s.Creator.ToLowerInvariant() == creator.ToLowerInvariant()))
                        {
                            MenuItem temp = new MenuItem(b, 1, m);
                            temp.Hidden = true;
                            if (b.BeatmapPresent || displayAll)
                                m.Children.Add(temp);
                        }

                        int count = m.Children.Count;
                        if (count > 0)
                        {
                            m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                            MenuItems.Add(m);
                            MenuItems.AddRange(m.Children);
                        }
                    }

                    break;

                case TreeSortMode.My_Maps:
                    {
                        // Same keys as the Creator case; the filter below then keeps only maps
                        // whose Creator equals ConfigManager.sUsername when case is ignored.
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            int result = b1.Creator.CompareTo(b2.Creator);
                            if (result == 0)
                                result = b1.SortTitle.CompareTo(b2.SortTitle);
                            else return result;

                            if (result == 0)
                                result = b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                            else return result;

                            return result;
                        });

                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(s => s.Creator.ToLowerInvariant() == osu.Configuration.ConfigManager.sUsername.ToLowerInvariant()))
                        {
                            // Added straight to MenuItems with a null parent and Hidden set, so
                            // this mode produces no level-0 headings.
                            MenuItem temp = new MenuItem(b, 1, null);
                            temp.Hidden = true;
                            if (b.BeatmapPresent || displayAll)
                                MenuItems.Add(temp);
                        }

                        break;
                    }
                case TreeSortMode.Difficulty:
                    // Easiest first: raw star rating ascending, with ties broken by SortTitle.
                    BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                    {
                        if (ReferenceEquals(b1, b2))
                            return 0;
                        if (!b1.BeatmapPresent)
                            return b2.BeatmapPresent ? 1 : 0;
                        if (!b2.BeatmapPresent)
                            return -1;

                        int result = b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                        if (result == 0)
                            return b1.SortTitle.CompareTo(b2.SortTitle);
                        else return result;
                    }); AddTopItems();

                    // Five headings, "1 Star" to "5 Stars"; each takes the half-open range from i
                    // - 0.75 (exclusive) to i + 0.25 (inclusive).
                    for (int i = 1; i <= 5; i++)
                    {
                        string s = i + " Star" + (i > 1 ? "s" : "");
                        m = new MenuItem(s, 0);

                        // Example: i = 1 covers 0.25 < stars <= 1.25 and i = 3 covers 2.25 < stars
                        // <= 3.25, so 2.25 falls under 2 Stars. Ratings of 0.25 or less, or above
                        // 5.25, match no heading and are not listed. The delegate captures the
                        // loop variable i, which works because FindAll runs it immediately within
                        // the same iteration.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(delegate(Beatmap bm) { return bm.DifficultyStarsRaw > i - 0.75 && bm.DifficultyStarsRaw <= i + 0.25; }))
                        {
                            MenuItem temp = new MenuItem(b, 1, m);
                            temp.Hidden = true;
                            if (b.BeatmapPresent || displayAll)
                                m.Children.Add(temp);
                        }

                        int count = m.Children.Count;
                        if (count > 0)
                        {
                            m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                            MenuItems.Add(m);
                            MenuItems.AddRange(m.Children);
                        }
                    }

                    break;
                case TreeSortMode.All:
                    {
                        // Same keys as the Artist case; every map that is present, or any map when
                        // displayAll is set, is then listed flat.
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            int result = b1.SortTitle.CompareTo(b2.SortTitle);
                            if (result == 0)
                            {
                                result = b1.Creator.CompareTo(b2.Creator);
                                if (result == 0)
                                    return b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                                return result;
                            }
                            return result;
                        }); 

                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable)
                        {
                            // Null parent and Hidden not set here, so each map is its own row with
                            // no heading above it.
                            MenuItem temp = new MenuItem(b, 1, null);
                            if (b.BeatmapPresent || displayAll)
                                MenuItems.Add(temp);
                        }

                        break;
                    }
                case TreeSortMode.Date:
                    {
                        // b2 is compared with b1, so the most recently modified map comes first;
                        // ties fall to SortTitle, then stars.
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            int result = b2.DateModified.CompareTo(b1.DateModified);
                            if (result == 0)
                            {
                                result = b1.SortTitle.CompareTo(b2.SortTitle);
                                if (result == 0)
                                    return b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                                return result;
                            }
                            return result;
                        });

                        // Buckets by age, each a half-open span: Today under 24 hours, Yesterday
                        // 24 to 48 hours, Last Week 2 to 7 days, then month headings. A
                        // DateModified later than now gives a negative span and so lands in Today.
                        m = new MenuItem("Today", 0);
                        // Spans run from now back to the map's DateModified, both in UTC.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(s => DateTime.UtcNow - s.DateModified < new TimeSpan(24, 0, 0)))
                        {
                            MenuItem temp = new MenuItem(b, 1, m);
                            temp.Hidden = true;
                            if (b.BeatmapPresent || displayAll)
                                m.Children.Add(temp);
                        }
                        if (m.Children.Count > 0)
                        {
                            int count = m.Children.Count;
                            m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                            MenuItems.Add(m);
                            MenuItems.AddRange(m.Children);
                        }

                        m = new MenuItem("Yesterday", 0);
                        // The 24-hour lower bound is where the Today window ends.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(s => DateTime.UtcNow - s.DateModified < new TimeSpan(48, 0, 0) && DateTime.UtcNow - s.DateModified >= new TimeSpan(24, 0, 0)))
                        {
                            MenuItem temp = new MenuItem(b, 1, m);
                            temp.Hidden = true;
                            if (b.BeatmapPresent || displayAll)
                                m.Children.Add(temp);
                        }
                        if (m.Children.Count > 0)
                        {
                            int count = m.Children.Count;
                            m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                            MenuItems.Add(m);
                            MenuItems.AddRange(m.Children);
                        }

                        m = new MenuItem("Last Week", 0);

                        // 2 days equals the 48-hour end of Yesterday, so the two buckets meet
                        // without gap or overlap.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(s => DateTime.UtcNow - s.DateModified >= new TimeSpan(2, 0, 0, 0) && DateTime.UtcNow - s.DateModified < new TimeSpan(7, 0, 0, 0)))
                        {
                            MenuItem temp = new MenuItem(b, 1, m);
                            temp.Hidden = true;
                            if (b.BeatmapPresent || displayAll)
                                m.Children.Add(temp);
                        }
                        if (m.Children.Count > 0)
                        {
                            int count = m.Children.Count;
                            m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                            MenuItems.Add(m);
                            MenuItems.AddRange(m.Children);
                        }

                        // Month buckets are 30-day spans: i = 1 covers 7 to 30 days because of the
                        // 7-day floor, i = 2 covers 30 to 60 days, up to i = 5 at 120 to 150 days.
                        // Maps 150 days old or older match no heading and are not listed.
                        for (int i = 1; i <= 5; i++)
                        {
                            string s = i + " Month" + (i > 1 ? "s" : "") + " Ago";
                            m = new MenuItem(s, 0);

                            // The 7-day test matters only for i = 1, where the lower bound 30 * 0
                            // would otherwise take in Last Week's maps as well.
                            foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(bm => DateTime.UtcNow - bm.DateModified >= new TimeSpan(7, 0, 0, 0) && DateTime.UtcNow - bm.DateModified >= new TimeSpan(30 * (i - 1), 0, 0, 0) && DateTime.UtcNow - bm.DateModified < new TimeSpan(30 * i, 0, 0, 0)))
                            {
                                MenuItem temp = new MenuItem(b, 1, m);
                                temp.Hidden = true;
                                if (b.BeatmapPresent || displayAll)
                                    m.Children.Add(temp);
                            }

                            int count = m.Children.Count;
                            if (count > 0)
                            {
                                m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                                MenuItems.Add(m);
                                MenuItems.AddRange(m.Children);
                            }
                        }

                        break;
                    }
                case TreeSortMode.Unplayed:
                    {
                        // Sorted like the Artist case; the list then holds only maps whose
                        // BeatmapChecksum is in GameBase.NewFiles.
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            int result = b1.SortTitle.CompareTo(b2.SortTitle);
                            if (result == 0)
                            {
                                result = b1.Creator.CompareTo(b2.Creator);
                                if (result == 0)
                                    return b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                                return result;
                            }
                            return result;
                        });

                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(bm => GameBase.NewFiles.Contains(bm.BeatmapChecksum)))
                        {
                            // Each match becomes a parentless row with Hidden not set and without
                            // the BeatmapPresent or displayAll test the grouped modes use.
                            MenuItems.Add(new MenuItem(b, 1, null));
                        }

                        break;
                    }
                case TreeSortMode.FavouritesA:
                    {
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            int result = b1.SortTitle.CompareTo(b2.SortTitle);
                            if (result == 0)
                            {
                                result = b1.Creator.CompareTo(b2.Creator);
                                if (result == 0)
                                    return b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                                return result;
                            }
                            return result;
                        });

                        // Same shape as the Unplayed case, keeping maps whose checksum is in
                        // GameBase.FavouritesA.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(bm => GameBase.FavouritesA.Contains(bm.BeatmapChecksum)))
                        {
                            MenuItems.Add(new MenuItem(b, 1, null));
                        }

                        break;
                    }
                case TreeSortMode.FavouritesB:
                    {
                        BeatmapManager.BeatmapAvailable.Sort((b1, b2) =>
                        {
                            if (ReferenceEquals(b1, b2))
                                return 0;
                            if (!b1.BeatmapPresent)
                                return b2.BeatmapPresent ? 1 : 0;
                            if (!b2.BeatmapPresent)
                                return -1;

                            int result = b1.SortTitle.CompareTo(b2.SortTitle);
                            if (result == 0)
                            {
                                result = b1.Creator.CompareTo(b2.Creator);
                                if (result == 0)
                                    return b1.DifficultyStarsRaw.CompareTo(b2.DifficultyStarsRaw);
                                return result;
                            }
                            return result;
                        });

                        // Same as the FavouritesA case but reading GameBase.FavouritesB.
                        foreach (Beatmap b in BeatmapManager.BeatmapAvailable.FindAll(bm => GameBase.FavouritesB.Contains(bm.BeatmapChecksum)))
                        {
                            MenuItems.Add(new MenuItem(b, 1, null));
                        }

                        break;
                    }
            }


            // Sprites are gathered after the switch, so TreeSprites follows the final MenuItems
            // order, heading sprites included.
            foreach (MenuItem menuItem in MenuItems)
                TreeSprites.AddRange(menuItem.SpriteCollection);

            // GroupTitle of the last beatmap row seen. Heading rows leave it untouched, so a map
            // just after a heading is compared with the last map of the previous group.
            string lastMapset = "";

            for (int i = 0; i < MenuItems.Count; i++)
            {
                if (MenuItems[i].Beatmap != null)
                {
                    // A map is tinted when it shares a GroupTitle with the beatmap row before it
                    // or with the row right after it. Example: rows X(g1), Y(g1), Z(g2) give X
                    // orange through its next row, Y orange through lastMapset, and Z unchanged.
                    if (lastMapset == MenuItems[i].Beatmap.GroupTitle ||
                        (i < MenuItems.Count - 1 && MenuItems[i + 1].Beatmap != null &&
                        MenuItems[i + 1].Beatmap.GroupTitle == MenuItems[i].Beatmap.GroupTitle))
                    {
                        // Only the first sprite is switched, and only when its start colour is
                        // still crimson; any other colour is left alone. The Count check keeps
                        // index 0 in range.
                        if (MenuItems[i].SpriteCollection.Count > 0 &&
                            MenuItems[i].SpriteCollection[0].StartColour == MenuItem.crimson)
                            MenuItems[i].SpriteCollection[0].StartColour = MenuItem.orange;
                    }
                    // Updated for every beatmap row, tinted or not.
                    lastMapset = MenuItems[i].Beatmap.GroupTitle;
                }
            }
        }

        /// <summary>
        /// Adds the unmapped songs and un-modded beatmaps in the root folder.
        /// </summary>
        /// <param name="displayAll">Should inaccessible maps be displayed?</param>
        private static void AddOtherItems(List<Beatmap> beatmaps, bool displayAll)
        {
            // Unmapped gets maps whose files are absent; since the outer test needs BeatmapPresent
            // or displayAll, such maps only arrive here when displayAll is set.
            MenuItem m = new MenuItem("Unmapped", 0);
            List<Beatmap> mapped = new List<Beatmap>();

            foreach (Beatmap b in beatmaps)
            {
                if (b.BeatmapPresent || displayAll)
                {
                    if (!b.BeatmapPresent)
                    {
                        MenuItem temp = new MenuItem(b, 1, m);
                        temp.Hidden = true;
                        m.Children.Add(temp);
                    }
                    else
                    {
                        // Present maps are held back so the Other heading can be built after
                        // Unmapped.
                        mapped.Add(b);
                    }
                }
            }
            int count = m.Children.Count;
            // The Unmapped heading is shown only while GameBase.GameState is SelectEdit; in any
            // other state its maps are not listed at all.
            if (count > 0 && GameBase.GameState == GameStates.SelectEdit)
            {
                m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                MenuItems.Add(m);
                MenuItems.AddRange(m.Children);
            }

            // Other collects present maps that no letter or number heading claimed, for example
            // those whose key starts with punctuation.
            m = new MenuItem("Other", 0);

            foreach (Beatmap b in mapped)
            {
                MenuItem temp = new MenuItem(b, 1, m);
                temp.Hidden = true;
                m.Children.Add(temp);
            }

            count = m.Children.Count;
            if (count > 0)
            {
                m.Name += String.Format(" ({0} item{1})", count, count != 1 ? "s" : "");
                MenuItems.Add(m);
                MenuItems.AddRange(m.Children);
            }
        }

        private static void AddTopItems()
        {
        }

        /// <summary>
        /// Increase Depth so the item underneath is displayed correctly (as we are using this to expand).
        /// </summary>
        public static void IncreaseDepth()
        {
            // Each call adds a tiny step to the shared depth; three calls after SortTree give
            // about 0.60003. Only SortTree's reset brings it back to 0.6.
            drawDepth += 0.00001f;
        }
    }
}
