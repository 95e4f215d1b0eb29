using System;
using System.Runtime.InteropServices;

namespace SaaS.OfficialWebSite.Screenshot
{
    /// <summary>DPI 感知 - 让截图按物理像素取屏</summary>
    internal static class DpiHelper
    {
        /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2</summary>
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        /// <summary>
        /// Opts the process in to per-monitor-v2 DPI awareness; where user32 or the entry point is
        /// missing (older Windows, Mono) nothing changes.
        /// </summary>
        public static void EnablePerMonitorV2()
        {
            try
            {
                SetProcessDpiAwarenessContext(PerMonitorAwareV2);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
