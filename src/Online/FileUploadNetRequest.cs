/*
 * Uploads a byte array to a URL as a multipart/form-data POST. Perform builds a boundary from the
 * current tick count and gets header text from the caller's CreatePostHeader delegate. It writes
 * the header, the payload in BufferSize chunks and a closing boundary line, then passes the
 * response body to onFinish. OnException passes the exception to onFinish with a null result.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;

namespace osu.Online
{
    public class FileUploadNetRequest : NetRequest
    {
        public delegate string CreatePostHeader(string boundary);
        public delegate void RequestCompleteHandler(string _result, Exception e);

        public event RequestStartHandler onStart;
        public event RequestUpdateHandler onUpdate;
        public event RequestCompleteHandler onFinish;

        CreatePostHeader m_createPostFunc;
        byte[] m_buffer;
        int m_bufferSize;

        public int BufferSize
        {
            get { return m_bufferSize; }
            set { m_bufferSize = value; }
        }

        public FileUploadNetRequest(byte[] _buffer, string _url, CreatePostHeader _func) : base(_url)
        {
            m_buffer = _buffer;
            m_createPostFunc = _func;
            // Default chunk size, in bytes, until BufferSize is changed.
            m_bufferSize = 8192;
        }

        public override void Perform()
        {
            // With no onFinish subscriber nothing is sent; only a console message is written.
            if(onFinish == null)
            {
                Console.WriteLine("no subscribers to this FileUploadNetRequest onFinish event");
                return;
            }

            if(onStart != null) onStart();

            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";

            string h = m_createPostFunc(boundary);

            byte[] hbuff = Encoding.UTF8.GetBytes(h);
            byte[] endbuff = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            // Set before GetRequestStream, and it must equal the exact bytes written below:
            // header, payload and trailer.
            request.ContentLength = hbuff.Length + m_buffer.Length + endbuff.Length;

            Stream requestStream = request.GetRequestStream();

            requestStream.Write(hbuff, 0, hbuff.Length);

            int written = 0;
            // The do-while runs at least once, so an empty payload still reports progress once; a
            // 20000-byte payload at 8192 goes out as 8192, 8192 and 3616 bytes.
            do
            {
                int bufferSize = Math.Min(m_bufferSize, m_buffer.Length - written);
                requestStream.Write(m_buffer, written, bufferSize);
                written += bufferSize;
                // Progress counts the header bytes but not the trailer, so the last report falls
                // just below 1.0.
                if(onUpdate != null)
                    onUpdate(Convert.ToDouble(hbuff.Length + written) / Convert.ToDouble(request.ContentLength));
            }

            while(written < m_buffer.Length);

            requestStream.Write(endbuff, 0, endbuff.Length);
            requestStream.Close();

            string s;
            using (WebResponse response = request.GetResponse())
                s = new StreamReader(response.GetResponseStream()).ReadToEnd();
            if(onFinish != null)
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
