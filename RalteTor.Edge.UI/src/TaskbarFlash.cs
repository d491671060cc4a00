using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RalteTor.Edge.UI;

/// <summary>Flashes a window's taskbar button until the window comes to the front.</summary>
internal static class TaskbarFlash
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    private const uint FlashAll = 3, FlashUntilForeground = 12;

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    public static void Flash(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero || window.IsActive) return;
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Hwnd = handle, Flags = FlashAll | FlashUntilForeground };
        FlashWindowEx(ref info);
    }
}

/// <summary>Input state read from Windows.</summary>
internal static class NativeInput
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hwnd);

    /// <summary>How long the user has not touched the keyboard or mouse (zero when unknown).</summary>
    public static TimeSpan IdleFor()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    /// <summary>True when the window takes no input, as while a modal dialog is open over it.</summary>
    public static bool IsDisabled(IntPtr hwnd) => hwnd != IntPtr.Zero && !IsWindowEnabled(hwnd);
}
