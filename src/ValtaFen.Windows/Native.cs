/*
 * Win32 and DWM helpers for WPF windows; each one takes a Window and works on its handle, which
 * Handle creates if needed. Style asks for a dark title bar, and Privacy turns exclusion from
 * screen capture on or off. Position records the window's top-left corner as an offset within its
 * display's work area. Move either nudges the window by a DPI-scaled amount or restores it from
 * such a record, then clamps it inside a work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ValtaFen.Windows;

static class Native
{
    const int DarkTitleBar = 20; // DWMWA_USE_IMMERSIVE_DARK_MODE
    const uint ExcludeFromCapture = 0x11, Captured = 0; // WDA_EXCLUDEFROMCAPTURE, WDA_NONE
    const uint KeepSize = 0x1, KeepOrder = 0x4, KeepActivation = 0x10; // SWP_NOSIZE, SWP_NOZORDER, SWP_NOACTIVATE

    // The window's top-left corner in pixels from the top-left of its display's work area.
    public sealed record Placement(string Display, int X, int Y);

    public struct Bounds
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr window, out Bounds bounds);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>
    /// EnsureHandle creates the native window if it doesn't exist yet, without showing it.
    /// </summary>
    public static IntPtr Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();

    public static void Style(Window window)
    {
        int dark = 1;
        DwmSetWindowAttribute(Handle(window), DarkTitleBar, ref dark, sizeof(int));
    }

    /// <summary>
    /// Returns whether SetWindowDisplayAffinity succeeded; off restores normal capture.
    /// </summary>
    public static bool Privacy(Window window, bool on) =>
        SetWindowDisplayAffinity(Handle(window), on ? ExcludeFromCapture : Captured);

    public static Placement? Position(Window window)
    {
        var handle = Handle(window);
        if (!GetWindowRect(handle, out var bounds)) return null;
        var screen = System.Windows.Forms.Screen.FromHandle(handle);
        return new(screen.DeviceName, bounds.Left - screen.WorkingArea.Left, bounds.Top - screen.WorkingArea.Top);
    }

    // dx and dy are in WPF units; window and screen geometry are in pixels.
    public static void Move(Window window, double dx, double dy, bool reset, Placement? saved = null)
    {
        var handle = Handle(window);
        GetWindowRect(handle, out var bounds);
        int width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top;
        var scale = VisualTreeHelper.GetDpi(window);
        // Looked up only on reset. A saved display that is no longer present gives null, which
        // falls through to placing the window on the cursor's screen.
        var home = reset ? System.Windows.Forms.Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName == saved?.Display) : null;
        var pointed = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        // There are three cases. A nudge scales dx and dy by the window's DPI, so 10 units at 150%
        // moves 15 pixels. A reset with a known display adds the saved offset to that display's
        // work area. Otherwise the window is centred on the cursor's monitor, a tenth of the way
        // down. For example, a 1920x1040 work area at 0,0 and a 400-pixel-wide window give x 760
        // and y 104.
        var (x, y) = !reset ? (bounds.Left + (int)Math.Round(dx * scale.DpiScaleX), bounds.Top + (int)Math.Round(dy * scale.DpiScaleY))
            : home is not null ? (home.WorkingArea.Left + saved!.X, home.WorkingArea.Top + saved.Y)
            : (pointed.Left + (pointed.Width - width) / 2, pointed.Top + pointed.Height / 10);
        // Clamped to the monitor that the proposed rectangle overlaps most. Because Max is applied
        // after Min, the top-left corner stays on screen even when the window is larger than the
        // area.
        var area = System.Windows.Forms.Screen.FromRectangle(new(x, y, width, height)).WorkingArea;
        x = Math.Max(area.Left, Math.Min(x, area.Right - width));
        y = Math.Max(area.Top, Math.Min(y, area.Bottom - height));
        // Zero size together with these flags keeps the size, z-order and activation, so only the
        // position changes.
        SetWindowPos(handle, IntPtr.Zero, x, y, 0, 0, KeepSize | KeepOrder | KeepActivation);
    }
}
