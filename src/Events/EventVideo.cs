/*
 * Wraps a pVideo as a timeline event. The video also serves as the event's sprite. The start time
 * is kept locally and pushed to the video, while the end time is read from the video itself.
 */
using System;
using osu.GameplayElements.Events;
using osu.Graphics.Sprites;

namespace osu.Events
{
    class EventVideo : Event
    {
        int localStartTime;
        internal pVideo Video;

        internal override int StartTime
        {
            get
            {
                return localStartTime;
            }

            // Forwards the time to the video when one is attached; the constructor assigns Video
            // first, so the video's start is set too.
            set
            {
                if (Video != null)
                {
                    Video.StartTime = value;
                }

                localStartTime = value;
            }
        }

        internal override int EndTime
        {
            get
            {
                return Video.EndTime;
            }
            set
            {
            }
        }

        internal EventVideo(pVideo video, string filename, int startTime)
        {
            Video = video;
            Type = EventTypes.Video;
            Filename = System.IO.Path.GetFileName(filename);
            Sprite = video;

            StartTime = startTime;
        }
    }
}
