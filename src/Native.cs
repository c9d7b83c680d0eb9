/*
 * user32's window-state calls that the launch step uses to bring the client's main window forward:
 * maximized and minimized checks, show commands (3 maximize, 9 restore) and foreground focus.
 */
using System;
using System.Runtime.InteropServices;

namespace SydaTia {

static class Native
{
    [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] public static extern bool ShowWindowAsync(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
}
}
