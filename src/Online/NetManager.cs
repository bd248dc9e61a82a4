/*
 * Validates network requests and runs them on the .NET thread pool. Invalid ones are reported and
 * rejected with false. Valid ones run Perform on a pool thread, and any exception goes to the
 * request's OnException.
 */
using System.Threading;
using System.Net;
using System;

namespace osu.Online
{
    public class NetManager
    {
        public static bool AddRequest(NetRequest _request)
        {
            if (!_request.Valid())
            {
                Console.WriteLine("request failed validation");
                return false;
            }

            // AddRequest returns true as soon as the request is queued, before it has run.
            ThreadPool.QueueUserWorkItem(PerformRequest, _request);

            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread; any failure is passed on to OnException.
        /// </summary>
        private static void PerformRequest(object _threadCtx)
        {
            NetRequest _request = (NetRequest)_threadCtx;

            try
            {
                _request.Perform();
            }
            catch (Exception e)
            {
                _request.OnException(e);
            }
        }

    }
}
