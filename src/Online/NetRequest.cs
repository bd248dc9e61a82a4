/*
 * Base for a network request. It holds the URL, and subclasses supply the validity check, the work
 * and the exception handling that NetManager calls.
 */
using System;

namespace osu.Online
{
    public abstract class NetRequest
    {
        public delegate void RequestStartHandler();
        public delegate void RequestUpdateHandler(double _percentage);

        protected string m_url;

        public abstract void Perform();

        public abstract bool Valid();

        public abstract void OnException(Exception e);
        
        public NetRequest(string _url)
        {
            m_url = _url;
        }

    }
}
