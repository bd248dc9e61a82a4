using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using osu.Configuration;
using osu.GameplayElements.Beatmaps;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace osu.Audio
{
    /// <summary>
    /// Plays the current song and is the game's audio clock. GameBase makes one instance and calls
    /// Update each tick; everything else is static.
    /// </summary>
    internal class AudioEngine : GameComponent
    {
        internal enum AudioStates
        {
            Stopped,
            Playing,
            Paused
        }

        internal static AudioStates AudioState;

        /// <summary>
        /// The song position in ms plus the user's offset. Player and replays may set it.
        /// </summary>
        internal static int Time;
        internal static int TimeLastFrame;
        private static int sampleTimeLast;

        internal static int audioStream;
        internal static string audioFilename;
        internal static string audioTitle = "";
        internal static string audioArtist = "";
        internal static double audioLength;
        internal static float audioFrequency;
        private static int rate = 100;

        /// <summary>
        /// Keeps the music playing into the next mode when the same file is loaded again.
        /// </summary>
        internal static bool continuePlayback;

        internal static List<TimingPoint> TimingPoints = new List<TimingPoint>();
        internal static List<SampleCacheItem> SampleCache = new List<SampleCacheItem>();
        internal static SampleSet CurrentSampleSet = SampleSet.Normal;
        internal static bool CustomSamples;

        internal static int s_MenuHit, s_MenuBack, s_MenuClick, s_Ready, s_Count3, s_Count2, s_Count1, s_Go,
                            s_SectionPass, s_SectionFail, s_FailSound, s_MetronomeHigh, s_MetronomeLow;
        internal static int s_HitNormal, s_HitWhistle, s_HitFinish;

        internal static int volumeMusicCurrent = 100;

        internal AudioEngine(Game game)
            : base(game)
        {
        }

        public override void Update(GameTime gameTime)
        {
            TimeLastFrame = Time;

            if (AudioState == AudioStates.Playing)
            {
                Time = (int)(audioTime * 1000) + ConfigManager.sOffset;
                if (Bass.BASS_ChannelIsActive(audioStream) == BASSActive.BASS_ACTIVE_STOPPED)
                    AudioState = AudioStates.Stopped;
            }

            Bass.BASS_ChannelSetAttribute(audioStream, BASSAttribute.BASS_ATTRIB_VOL, volumeMusicCurrent * VolumeMusic / 10000f);

            foreach (SampleCacheItem s in SampleCache)
                if (s.Time > sampleTimeLast && s.Time <= Time)
                    PlaySample(s.SampleHandle);
            sampleTimeLast = Time;
        }

        /// <summary>
        /// The raw stream position in seconds.
        /// </summary>
        internal static double audioTime
        {
            get { return Bass.BASS_ChannelBytes2Seconds(audioStream, Bass.BASS_ChannelGetPosition(audioStream)); }
        }

        /// <summary>
        /// Playback speed in percent of the song's own rate.
        /// </summary>
        internal static int audioRate
        {
            get { return rate; }
            set
            {
                rate = value;
                Bass.BASS_ChannelSetAttribute(audioStream, BASSAttribute.BASS_ATTRIB_FREQ, audioFrequency * value / 100);
            }
        }

        internal static bool Paused
        {
            get { return AudioState == AudioStates.Paused; }
        }

        internal static void seekTo(float seconds)
        {
            Bass.BASS_ChannelSetPosition(audioStream, Bass.BASS_ChannelSeconds2Bytes(audioStream, seconds));
            Time = (int)(audioTime * 1000) + ConfigManager.sOffset;
        }

        internal static void Play()
        {
            AudioState = Bass.BASS_ChannelPlay(audioStream, false) ? AudioStates.Playing : AudioStates.Stopped;
        }

        /// <summary>
        /// Pauses playing audio or resumes paused audio. Returns whether it is now paused.
        /// </summary>
        internal static bool Pause()
        {
            if (AudioState == AudioStates.Playing)
            {
                Bass.BASS_ChannelPause(audioStream);
                AudioState = AudioStates.Paused;
                return true;
            }
            if (AudioState == AudioStates.Paused)
                Play();
            return false;
        }

        internal static void Stop()
        {
            Bass.BASS_ChannelStop(audioStream);
            Bass.BASS_ChannelSetPosition(audioStream, 0);
            AudioState = AudioStates.Stopped;
            Time = ConfigManager.sOffset;
        }

        /// <summary>
        /// Rewinds and holds the song paused at normal speed, ready for a lead-in.
        /// </summary>
        internal static void ResetMp3()
        {
            Bass.BASS_ChannelPause(audioStream);
            Bass.BASS_ChannelSetPosition(audioStream, 0);
            AudioState = AudioStates.Paused;
            audioRate = 100;
            continuePlayback = false;
            Time = ConfigManager.sOffset;
        }

        internal static void FreeMusic()
        {
            Bass.BASS_StreamFree(audioStream);
            audioStream = 0;
            audioFilename = null;
            AudioState = AudioStates.Stopped;
        }

        /// <summary>
        /// Plays a song file, from the current map's preview point when asked. The same file that is
        /// already playing goes on when continuePlayback is set.
        /// </summary>
        internal static void LoadAndPreviewMp3(string filename, bool previewPoint)
        {
            TimingPoints = BeatmapManager.Current != null ? new List<TimingPoint>(BeatmapManager.Current.TimingPoints) : new List<TimingPoint>();

            if (continuePlayback && filename == audioFilename && AudioState == AudioStates.Playing)
            {
                continuePlayback = false;
                return;
            }
            continuePlayback = false;

            FreeMusic();
            audioStream = Bass.BASS_StreamCreateFile(filename, 0, 0, BASSFlag.BASS_DEFAULT);
            audioFilename = filename;
            audioLength = Bass.BASS_ChannelBytes2Seconds(audioStream, Bass.BASS_ChannelGetLength(audioStream));
            Bass.BASS_ChannelGetAttribute(audioStream, BASSAttribute.BASS_ATTRIB_FREQ, ref audioFrequency);
            audioRate = rate;

            TAG_INFO tags = new TAG_INFO();
            BassTags.BASS_TAG_GetFromFile(audioStream, tags);
            audioTitle = tags.title;
            audioArtist = tags.artist;

            if (previewPoint && BeatmapManager.Current != null && BeatmapManager.Current.PreviewTime >= 0)
                seekTo(BeatmapManager.Current.PreviewTime / 1000f);
            else
                seekTo(0);

            volumeMusicCurrent = 100;
            Play();
        }

        /// <summary>
        /// The index of the timing point in force at Time: -1 with none, 0 before the first.
        /// </summary>
        internal static int activeTimingPoint
        {
            get { return TimingPoints.Count == 0 ? -1 : TimingPointAt(Time); }
        }

        private static int TimingPointAt(double time)
        {
            int i = TimingPoints.Count - 1;
            while (i > 0 && TimingPoints[i].offset > time)
                i--;
            return i;
        }

        /// <summary>
        /// The timing point in force, made at 0 when there is none yet, so timing can be tapped in.
        /// </summary>
        private static TimingPoint activePoint
        {
            get
            {
                if (TimingPoints.Count == 0)
                    TimingPoints.Add(new TimingPoint(0, 0));
                return TimingPoints[activeTimingPoint];
            }
        }

        internal static double beatOffset
        {
            get { return TimingPoints.Count == 0 ? 0 : TimingPoints[activeTimingPoint].offset; }
            set { activePoint.offset = value; }
        }

        internal static double beatLength
        {
            get { return TimingPoints.Count == 0 ? 0 : TimingPoints[activeTimingPoint].beatLength; }
            set { activePoint.beatLength = value; }
        }

        internal static TimeSignatures timeSignature
        {
            get { return TimingPoints.Count == 0 ? TimeSignatures.SimpleQuadruple : TimingPoints[activeTimingPoint].timeSignature; }
            set { activePoint.timeSignature = value; }
        }

        internal static bool beatSync
        {
            get { return activeTimingPoint >= 0 && beatLength > 0; }
        }

        internal static double beatOffsetAt(double time)
        {
            return beatOffsetActualAt(time);
        }

        internal static double beatOffsetActualAt(double time)
        {
            return TimingPoints.Count == 0 ? 0 : TimingPoints[TimingPointAt(time)].offset;
        }

        internal static double beatLengthAt(double time)
        {
            return TimingPoints.Count == 0 ? 0 : TimingPoints[TimingPointAt(time)].beatLength;
        }

        internal static float calculateBpm()
        {
            return (float)(60000 / beatLength);
        }

        /// <summary>
        /// The interface sounds are looked for beside the game; a missing file gives a handle that
        /// plays nothing.
        /// </summary>
        internal static void InitialiseAudioSamples()
        {
            s_MenuHit = LoadSample("menuhit");
            s_MenuBack = LoadSample("menuback");
            s_MenuClick = LoadSample("menuclick");
            s_Ready = LoadSample("ready");
            s_Count3 = LoadSample("count3");
            s_Count2 = LoadSample("count2");
            s_Count1 = LoadSample("count1");
            s_Go = LoadSample("go");
            s_SectionPass = LoadSample("sectionpass");
            s_SectionFail = LoadSample("sectionfail");
            s_FailSound = LoadSample("failsound");
            s_MetronomeHigh = LoadSample("metronomehigh");
            s_MetronomeLow = LoadSample("metronomelow");
            LoadSampleSet(CurrentSampleSet);
        }

        private static int LoadSample(string name)
        {
            return Bass.BASS_SampleLoad(name + ".wav", 0, 0, 5, BASSFlag.BASS_SAMPLE_OVER_POS);
        }

        /// <summary>
        /// Loads the hit sounds of a set (None means the map's default), from the map's folder when
        /// it has custom samples.
        /// </summary>
        internal static void LoadSampleSet(SampleSet set)
        {
            if (set == SampleSet.None)
                set = CurrentSampleSet;
            string prefix = set.ToString().ToLowerInvariant() + "-hit";
            if (CustomSamples && BeatmapManager.Current != null)
                prefix = Path.Combine(BeatmapManager.Current.ContainingFolder, prefix);
            s_HitNormal = LoadSample(prefix + "normal");
            s_HitWhistle = LoadSample(prefix + "whistle");
            s_HitFinish = LoadSample(prefix + "finish");
        }

        internal static void PlaySample(int sample)
        {
            PlaySample(sample, VolumeEffect, 0);
        }

        /// <summary>
        /// Plays a sample at volume (0-100) and pan (-100 left to 100 right).
        /// </summary>
        internal static void PlaySample(int sample, int volume, int pan)
        {
            int channel = Bass.BASS_SampleGetChannel(sample, false);
            Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_VOL, volume / 100f);
            Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_PAN, pan / 100f);
            Bass.BASS_ChannelPlay(channel, false);
        }

        internal static void ClearSampleCache()
        {
            SampleCache.Clear();
        }

        internal static int VolumeUniversal
        {
            get { return ConfigManager.sVolumeUniversal; }
            set { ConfigManager.sVolumeUniversal = value; }
        }

        internal static int VolumeMusicRaw
        {
            get { return ConfigManager.sVolumeMusic; }
            set { ConfigManager.sVolumeMusic = value; }
        }

        internal static int VolumeEffectRaw
        {
            get { return ConfigManager.sVolumeEffect; }
            set { ConfigManager.sVolumeEffect = value; }
        }

        /// <summary>
        /// The music volume as heard (the setting scaled by the master volume); setting it sets the setting.
        /// </summary>
        internal static int VolumeMusic
        {
            get { return VolumeMusicRaw * VolumeUniversal / 100; }
            set { VolumeMusicRaw = value; }
        }

        internal static int VolumeEffect
        {
            get { return VolumeEffectRaw * VolumeUniversal / 100; }
            set { VolumeEffectRaw = value; }
        }

        /// <summary>
        /// Sets the music's fade level in percent of VolumeMusic. Music carried on into the next mode
        /// is not faded down.
        /// </summary>
        internal static void SetVolumeMusic(int percent)
        {
            if (continuePlayback && percent < volumeMusicCurrent)
                return;
            volumeMusicCurrent = Math.Max(0, Math.Min(100, percent));
        }
    }
}
