/*
 * Downloads a URL's body as text with WebClient and hands it to onFinish with a null exception;
 * OnException passes failures on with a null result.
 */
using System;
using System.Net;
using System.Text;

namespace osu.Online
{
    /// <summary>
    /// Fetches m_url with a GET and hands the whole body to onFinish as a string.
    /// </summary>
    public class StringNetRequest : NetRequest
    {
        public delegate void RequestCompleteHandler(string _result, Exception e);

        public event RequestCompleteHandler onFinish;

        public StringNetRequest(string _url) : base(_url)
        {
        }

        public override void Perform()
        {
            string s;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                // Any exception from DownloadString leaves Perform, so onFinish runs here only on
                // success.
                s = wc.DownloadString(m_url);
            }
            if (onFinish != null)
                onFinish(s, null);
        }

        public override bool Valid()
        {
            return true;
        }

        public override void OnException(Exception e)
        {
            if (onFinish != null)
                onFinish(null, e);
        }
    }
}
