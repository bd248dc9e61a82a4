// Stands in for the audio device library's registration: there is nothing to unlock, so it does nothing.
namespace Un4seen.Bass
{
    public static class BassNet
    {
        public static void Registration(string email, string key)
        {
        }
    }
}
