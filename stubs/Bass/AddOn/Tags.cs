// Stands in for the audio device library's tag reader: title and artist of a stream's file.
namespace Un4seen.Bass.AddOn.Tags
{
    public class TAG_INFO
    {
        public string title = "";
        public string artist = "";
    }

    public static class BassTags
    {
        public static bool BASS_TAG_GetFromFile(int handle, TAG_INFO tags)
        {
            Channel c = Bass.GetChannel(handle);
            if (c == null)
                return false;
            tags.title = c.Title;
            tags.artist = c.Artist;
            return true;
        }
    }
}
