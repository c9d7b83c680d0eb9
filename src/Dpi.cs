/*
 * Opts the process into high-DPI awareness, trying the newest Windows API first and falling back
 * to older ones.
 */
using System;
using System.Runtime.InteropServices;

namespace SydaTia {

static class Dpi
{
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int v);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    public static void Enable()
    {
        // A reported success ends the chain; a failure, or a throw when the entry point is absent,
        // moves on to the next call.
        try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }              // v2
        try { if (SetProcessDpiAwareness(2) == 0) return; } catch { }                              // v1
        try { SetProcessDPIAware(); } catch { }                                                    // 退路
    }
}
}
