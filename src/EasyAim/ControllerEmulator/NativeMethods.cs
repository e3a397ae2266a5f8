using System;
using System.Runtime.InteropServices;

namespace EasyAim.ControllerEmulator;

/// <summary>user32 calls for the foreground-process lookup of profile auto-detection.</summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
}
