// Stands in for Microsoft.StylusInput's RealTimeStylus from the Tablet PC SDK: no tablet here, so it raises no pen events.
using System;
using System.Collections.Generic;

namespace Microsoft.StylusInput
{
    public interface IStylusAsyncPlugin
    {
        void StylusDown(RealTimeStylus sender);
        void StylusUp(RealTimeStylus sender);
    }

    public class AsyncPluginCollection : List<IStylusAsyncPlugin>
    {
    }

    public class RealTimeStylus
    {
        public bool Enabled;

        private readonly AsyncPluginCollection asyncPlugins = new AsyncPluginCollection();

        public RealTimeStylus(IntPtr handle, bool useMouseForInput)
        {
        }

        public AsyncPluginCollection AsyncPluginCollection
        {
            get { return asyncPlugins; }
        }
    }
}
