/*
 * Bundles a URL, a RequestType, a destination string and a callback into one object, with a
 * shorter constructor for requests that need no destination.
 */
using System;

namespace osu.Managers
{
    class Request
    {
        internal RequestType Type;
        internal string Url;
        internal string Destination;
        /// <summary>
        /// Held as an untyped Delegate, so the callback's signature is not checked here.
        /// </summary>
        internal Delegate Callback;

        /// <summary>
        /// Destination becomes an empty string, not null.
        /// </summary>
        internal Request(string url, RequestType type, Delegate callback) 
            : this(url, type, "", callback) { }

        internal Request(string url, RequestType type, string destination, Delegate callback) {
            Url = url;
            Type = type;
            Destination = destination;
            Callback = callback;
        }
    }

    enum RequestType
    {
        String = 0,
        File = 1,
        Data = 2
    }
}
