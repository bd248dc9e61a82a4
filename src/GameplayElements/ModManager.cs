/*
 * Keeps the active gameplay modifiers as one static flag set, lets each be switched on or off
 * through boolean properties, and turns a flag set into a score multiplier or a comma-separated
 * label. Every property and the one-argument helpers read or write the shared ModStatus. The
 * two-argument overloads work on any set passed in, so callers can score or label a set that is
 * not the active one.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace osu.GameplayElements
{
    class ModManager
    {
        /// <summary>
        /// Process-wide flag set read and written by every property here; Reset puts it back to
        /// None.
        /// </summary>
        public static Mods ModStatus;

        public static bool ModNoFail
        {
            get { return CheckActive(Mods.NoFail); }
            set
            {
                // Setting ORs in the single bit and clearing ANDs with its complement, so the
                // other active flags are left as they were.
                if (value)
                    ModStatus |= Mods.NoFail;
                else
                    ModStatus &= ~Mods.NoFail;
            }
        }

        public static bool ModEasyMode
        {
            get { return CheckActive(Mods.EasyMode); }
            set
            {
                if (value)
                    ModStatus |= Mods.EasyMode;
                else
                    ModStatus &= ~Mods.EasyMode;
            }
        }

        public static bool ModNoVideo
        {
            get { return CheckActive(Mods.NoVideo); }
            set
            {
                if (value)
                    ModStatus |= Mods.NoVideo;
                else
                    ModStatus &= ~Mods.NoVideo;
            }
        }

        public static bool ModHidden
        {
            get { return CheckActive(Mods.Hidden); }
            set
            {
                if (value)
                    ModStatus |= Mods.Hidden;
                else
                    ModStatus &= ~Mods.Hidden;
            }
        }

        public static bool ModHardRock
        {
            get { return CheckActive(Mods.HardRock); }
            set
            {
                if (value)
                    ModStatus |= Mods.HardRock;
                else
                    ModStatus &= ~Mods.HardRock;
            }
        }

        public static bool ModSuddenDeath
        {
            get { return CheckActive(Mods.SuddenDeath); }
            set
            {
                if (value)
                    ModStatus |= Mods.SuddenDeath;
                else
                    ModStatus &= ~Mods.SuddenDeath;
            }
        }

        public static bool ModDoubleTime
        {
            get { return CheckActive(Mods.DoubleTime); }
            set
            {
                if (value)
                    ModStatus |= Mods.DoubleTime;
                else
                    ModStatus &= ~Mods.DoubleTime;
            }
        }

        public static void Reset()
        {
            ModStatus = Mods.None;
        }

        public static bool CheckActive(Mods mod) { return CheckActive(ModStatus, mod); }
        /// <summary>
        /// True when the two sets share any bit, so a mask of several flags counts as active if
        /// just one of them is set; swapping the two arguments gives the same result.
        /// </summary>
        public static bool CheckActive(Mods modStatus,Mods mod)
        {
            return (modStatus & mod) > 0;
        }

        public static double ScoreMultiplier() { return ScoreMultiplier(ModStatus); }
        /// <summary>
        /// Factors multiply together: NoFail plus Hidden gives 1 × 0.5 × 1.06 = 0.53, and NoFail
        /// plus EasyMode gives 0.25. NoVideo and SuddenDeath leave the multiplier unchanged.
        /// </summary>
        public static double ScoreMultiplier(Mods modStatus)
        {
            double multiplier = 1;

            if (CheckActive(modStatus,Mods.NoFail))
                multiplier *= 0.5;

            if (CheckActive(modStatus, Mods.EasyMode))
                multiplier *= 0.5;

            if (CheckActive(modStatus, Mods.Hidden))
                multiplier *= 1.06;

            if (CheckActive(modStatus, Mods.HardRock))
                multiplier *= 1.06;

            if (CheckActive(modStatus, Mods.DoubleTime))
                multiplier *= 1.12;

            return Math.Max(0, multiplier);
        }

        /// <summary>
        /// Names are added in a fixed order, each followed by a comma, and the commas at the ends
        /// are trimmed afterwards. A set holding only NoVideo or SuddenDeath produces no names and
        /// is also labelled None.
        /// </summary>
        public static string Format(Mods mods)
        {
            if ((int)mods == 0)
                return "None";

            string retVal = "";
            if (ModManager.CheckActive(Mods.EasyMode, mods))
                retVal += "Easy,";
            if (ModManager.CheckActive(Mods.NoFail, mods))
                retVal += "NoFail,";
            if (ModManager.CheckActive(Mods.Hidden, mods))
                retVal += "Hidden,";
            if (ModManager.CheckActive(Mods.DoubleTime, mods))
                retVal += "DoubleTime,";
            if (ModManager.CheckActive(Mods.HardRock, mods))
                retVal += "HardRock,";

            retVal = retVal.Trim(',');

            return retVal == "" ? "None" : retVal;
        }
    }
}
