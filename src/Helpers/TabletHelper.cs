/*
 * Tells whether Windows reports a Tablet PC, via GetSystemMetrics; the platform check comes first
 * so user32 is only called on Windows NT.
 */
using System;
using System.Runtime.InteropServices;
using osu.Constants;

namespace osu.Helpers
{
    internal static class TabletHelper
    {
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        internal static bool IsRunningOnTablet()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && GetSystemMetrics(General.SYSTEM_METRIC_TABLETPC) != 0;
        }
    }
}
