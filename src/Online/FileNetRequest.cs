/*
 * Downloads a URL into a file with WebClient and reports the path through onFinish. On failure it
 * deletes the file and rethrows, and OnException passes the exception to onFinish with a null
 * path.
 */
using System;
using System.IO;
using System.Net;

namespace osu.Online
{
    /// <summary>
    /// Saves the body of m_url to m_path; a failed download leaves no file behind.
    /// </summary>
    public class FileNetRequest : NetRequest
    {
        public delegate void RequestCompleteHandler(string _fileLocation, Exception e);

        public event RequestCompleteHandler onFinish;

        string m_path;

        public FileNetRequest(string _path, string _url) : base(_url)
        {
            m_path = _path;
        }

        public override void Perform()
        {
            using (WebClient wc = new WebClient())
                try
                {
                    wc.DownloadFile(m_url, m_path);
                }
                catch (Exception)
                {
                    // File.Delete does not throw for a missing file, so a failure before the file
                    // exists still rethrows the download's exception.
                    File.Delete(m_path);
                    throw;
                }
            if (onFinish != null)
                onFinish(m_path, null);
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
