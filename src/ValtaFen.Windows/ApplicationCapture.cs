/*
 * Lists other applications' top-level windows and captures one of them as an image. Applications
 * and ProtectedWindows both start from TopWindows, which collects every top-level window through
 * EnumWindows, and both keep only windows that pass Shown. Applications also drops the shell
 * window, tool windows, this process's own windows and untitled windows. Snapshot first checks
 * that the chosen window still exists and isn't minimised. It then wraps the window in a Windows
 * Graphics Capture item through the COM interop interface and hands that item to
 * WindowCapture.Snapshot.
 */
using System.Runtime.InteropServices;
using System.Text;
using Windows.Graphics.Capture;
using ValtaFen.Core;

namespace ValtaFen.Windows;

static class ApplicationCapture
{
    public sealed record Source(string Name, nint Handle);

    public static Source[] Applications()
    {
        // Compared against each window's owning process, so that the app never offers its own
        // windows.
        var own = (uint)Environment.ProcessId;
        var shell = GetShellWindow();
        return TopWindows()
            .Where(window => window != shell && Shown(window)
                && (GetWindowLong(window, ExtendedStyle) & ToolWindow) == 0
                && GetWindowThreadProcessId(window, out var process) != 0 && process != own)
            .Select(window => new Source(Title(window), window))
            .Where(source => source.Name.Length > 0)
            .ToArray();
    }

    public static Task<ImageContext> Snapshot(Source source, CancellationToken ct)
    {
        if (!IsWindow(source.Handle))
        {
            throw new UserError($"{source.Name} closed. Choose the application again.");
        }
        if (IsIconic(source.Handle))
        {
            throw new UserError($"Restore {source.Name} on the screen, then try again.");
        }
        if (!GraphicsCaptureSession.IsSupported())
        {
            throw new UserError("Windows Graphics Capture is unavailable in this session.");
        }
        // CreateForWindow hands back a raw COM pointer for the requested interface; after FromAbi
        // wraps it, the local reference is released in finally, even when the wrapping throws.
        var pointer = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>().CreateForWindow(source.Handle, ItemInterface);
        GraphicsCaptureItem item;
        try
        {
            item = GraphicsCaptureItem.FromAbi(pointer);
        }
        finally
        {
            Marshal.Release(pointer);
        }
        return WindowCapture.Snapshot(item, ct);
    }

    /// <summary>
    /// Any non-zero display affinity counts as protected. Bounds come from GetWindowRect in pixels,
    /// and a window whose rectangle can't be read becomes Rect.Empty and is filtered out.
    /// </summary>
    public static System.Windows.Rect[] ProtectedWindows() =>
        TopWindows()
            .Where(window => Shown(window) && GetWindowDisplayAffinity(window, out var affinity) && affinity != 0)
            .Select(window => Native.GetWindowRect(window, out var bounds)
                ? new System.Windows.Rect(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top)
                : System.Windows.Rect.Empty)
            .Where(bounds => !bounds.IsEmpty)
            .ToArray();

    private static List<nint> TopWindows()
    {
        List<nint> windows = [];
        // The callback returns true so that enumeration continues over all top-level windows; the
        // list is filled before EnumWindows returns.
        EnumWindows((window, _) => { windows.Add(window); return true; }, 0);
        return windows;
    }

    private static bool Shown(nint window) =>
        IsWindowVisible(window) && !(DwmGetWindowAttribute(window, Cloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0);

    private static string Title(nint window)
    {
        // The +1 leaves room for the terminating null that GetWindowText writes; a title of length
        // 0 gives capacity 1 and an empty string.
        var title = new StringBuilder(GetWindowTextLength(window) + 1);
        GetWindowText(window, title, title.Capacity);
        return title.ToString().Trim();
    }

    /// <summary>
    /// These are the standard Win32 values: -20 is GWL_EXSTYLE, 0x80 is WS_EX_TOOLWINDOW and 14 is
    /// DWMWA_CLOAKED.
    /// </summary>
    private const int ExtendedStyle = -20;
    private const int ToolWindow = 0x80;
    private const int Cloaked = 14;
    private static readonly Guid ItemInterface = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern bool GetWindowDisplayAffinity(nint window, out uint affinity);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
}
