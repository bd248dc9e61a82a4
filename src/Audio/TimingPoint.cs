/*
 * Holds one timing section: where it starts, how long its beats are, and its sound settings.
 * AudioEngine finds the section in force at a time and reads its offset and beat length.
 */
using System;

namespace osu.Audio
{
    /// <summary>
    /// A timing section: from offset on, beats are beatLength ms apart. Lists of them sort by offset.
    /// </summary>
    internal class TimingPoint : IComparable<TimingPoint>
    {
        internal double offset;
        /// <summary>
        /// Milliseconds per beat; 500 gives 60000 / 500 = 120 BPM, and 0 leaves AudioEngine's beat
        /// sync off.
        /// </summary>
        internal double beatLength;
        internal TimeSignatures timeSignature = TimeSignatures.SimpleQuadruple;
        internal SampleSet sampleSet = SampleSet.None;
        internal bool customSamples;
        internal int sampleVolume = 100;

        internal TimingPoint(double offset, double beatLength)
        {
            this.offset = offset;
            this.beatLength = beatLength;
        }

        internal TimingPoint(double offset, double beatLength, TimeSignatures timeSignature, SampleSet sampleSet, bool customSamples, int sampleVolume)
            : this(offset, beatLength)
        {
            this.timeSignature = timeSignature;
            this.sampleSet = sampleSet;
            this.customSamples = customSamples;
            this.sampleVolume = sampleVolume;
        }

        /// <summary>
        /// Orders by offset alone, so two points at the same offset compare equal.
        /// </summary>
        public int CompareTo(TimingPoint other)
        {
            return offset.CompareTo(other.offset);
        }
    }
}
