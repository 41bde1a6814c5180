using System.Runtime.InteropServices;

namespace DradeVan;

/// <summary>
/// The two window calls the launcher uses to shepherd the game. Avalonia doesn't expose a
/// way to show a window without activating it, which is exactly what "hide the launcher
/// while playing" needs: its window is hidden and the game is brought up behind it.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// Win32 SW_SHOWNOACTIVATE: shows the window in its current size and position without taking
    /// focus from the window that has it.
    /// </summary>
    public const int SwShowNoActivate = 4;

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int command);

    /// <summary>
    /// Field order and widths mirror the Win32 FLASHWINFO structure. Sequential layout keeps that
    /// order for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    // FLASHW_TRAY | FLASHW_TIMERNOFG: flash the taskbar button until the window comes to the foreground.
    public static void Flash(nint hwnd)
    {
        // Size must hold the struct's byte size for the call to accept it. Count and Timeout are
        // left at zero.
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Window = hwnd, Flags = 0x0E };
        FlashWindowEx(ref info);
    }
}
