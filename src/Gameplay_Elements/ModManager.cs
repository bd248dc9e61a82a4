/*
 * Tracks the active gameplay mods as bit flags in the static ModStatus, with one boolean property
 * per mod that sets or clears its own bit and leaves the others alone. CheckActive and
 * ScoreMultiplier each have one overload that reads ModStatus and one that takes any flag set, so
 * a stored score's mods can be checked the same way. Format turns a flag set into comma-separated
 * names for display.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Graphics.Renderers;
using System.Security.Cryptography;
using Managers;

namespace osu.Gameplay_Elements
{
    class ModManager
    {
        public static Mods ModStatus = Mods.None;

        public static void Reset()
        {
            ModStatus = Mods.None;
        }

        public static bool CheckActive(Mods mod)
        {
            return CheckActive(ModStatus, mod);
        }

        public static bool CheckActive(Mods modStatus, Mods mod)
        {
            // True when the two values share any bit, so passing a combination succeeds if any one
            // of its mods is on. Because & is symmetric, argument order does not matter, which
            // Format relies on.
            return ((modStatus & mod) > 0);
        }

        public static double ScoreMultiplier()
        {
            return ScoreMultiplier(ModStatus);
        }

        /// <summary>
        /// Multipliers compound: NoFail with Hidden gives 0.5 * 1.06 = 0.53, and Hidden, HardRock
        /// and DoubleTime together give 1.06 * 1.06 * 1.12, about 1.258. SuddenDeath and NoVideo
        /// leave the multiplier unchanged.
        /// </summary>
        public static double ScoreMultiplier(Mods modStatus)
        {
            double scoreMultiplier = 1;

            //general
            if (CheckActive(modStatus, Mods.NoFail)) scoreMultiplier *= 0.5;
            if (CheckActive(modStatus, Mods.EasyMode)) scoreMultiplier *= 0.5;

            //mode-specific
            if (CheckActive(modStatus, Mods.Hidden)) scoreMultiplier *= 1.06;
            if (CheckActive(modStatus, Mods.HardRock)) scoreMultiplier *= 1.06;
            if (CheckActive(modStatus, Mods.DoubleTime)) scoreMultiplier *= 1.12;
           

            return Math.Max(0, scoreMultiplier);
        }

        #region Booleans
        public static bool ModNoFail
        {
            get { return CheckActive(Mods.NoFail); }
            set
            {
                if (value) ModStatus |= Mods.NoFail;
                else ModStatus &= ~Mods.NoFail;
            }
        }
        public static bool ModEasyMode
        {
            get { return CheckActive(Mods.EasyMode); }
            set
            {
                if (value) ModStatus |= Mods.EasyMode;
                else ModStatus &= ~Mods.EasyMode;
            }
        }
        public static bool ModNoVideo
        {
            get { return CheckActive(Mods.NoVideo); }
            set
            {
                if (value) ModStatus |= Mods.NoVideo;
                else ModStatus &= ~Mods.NoVideo;
            }
        }
        public static bool ModHidden
        {
            get { return CheckActive(Mods.Hidden); }
            set
            {
                if (value) ModStatus |= Mods.Hidden;
                else ModStatus &= ~Mods.Hidden;
            }
        }
        public static bool ModHardRock
        {
            get { return CheckActive(Mods.HardRock); }
            set
            {
                if (value) ModStatus |= Mods.HardRock;
                else ModStatus &= ~Mods.HardRock;
            }
        }

        public static bool ModSuddenDeath
        {
            get { return CheckActive(Mods.SuddenDeath); }
            set
            {
                if (value) ModStatus |= Mods.SuddenDeath;
                else ModStatus &= ~Mods.SuddenDeath;
            }
        }
        public static bool ModDoubleTime
        {
            get { return CheckActive(Mods.DoubleTime); }
            set
            {
                if (value) ModStatus |= Mods.DoubleTime;
                else ModStatus &= ~Mods.DoubleTime;
            }
        }        
        #endregion

        public static string Format(Mods mods)
        {
            if (mods == Mods.None) return "None";

            // Names are added in a fixed order and the trailing comma is trimmed, so Hidden with
            // HardRock gives "Hidden,HardRock". A set holding only mods that are not listed here,
            // such as SuddenDeath or NoVideo, ends up empty and returns "None".
            string ret = "";
            if (CheckActive(Mods.EasyMode, mods)) ret += "Easy,";
            if (CheckActive(Mods.NoFail, mods)) ret += "NoFail,";
            if (CheckActive(Mods.Hidden, mods)) ret += "Hidden,";
            if (CheckActive(Mods.DoubleTime, mods)) ret += "DoubleTime,";
            if (CheckActive(Mods.HardRock, mods)) ret += "HardRock,";

            ret = ret.Trim(new char[] { ',' });

            if (ret == "") return "None";
            return ret;
        }
    }
}
