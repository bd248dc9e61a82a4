/*
 * Wraps a pVideo as a beatmap event. StartTime is stored locally and also pushed into the video,
 * while EndTime is always read from the video.
 */
using System;
using osu.Graphics.Sprites;
using osu.GameplayElements.Beatmaps;

namespace osu.GameplayElements.Events
{
    class EventVideo : Event
    {

        private int localStartTime;

        internal pVideo Video;

        internal EventVideo(pVideo video, string filename, int startTime)
        {
            Video = video;

            Type = EventTypes.Video;
            Filename = System.IO.Path.GetFileName(filename);
            Sprite = video;
            // This runs after Video is assigned, so the override also writes the start time into
            // the video.
            StartTime = startTime;
        }

        internal override int StartTime //Override to keep the internal video StartTime whilst updating the event StartTime.
        {
            get { return localStartTime; }
            set
            {
                if (Video != null) Video.StartTime = value;
                localStartTime = value;
            }
        }

        internal override int EndTime
        {
            get { return Video.EndTime; }
            set
            {
                // Assignments are discarded, so the end time changes only through the video
                // itself.
                return;
            }
        }
    }
}
