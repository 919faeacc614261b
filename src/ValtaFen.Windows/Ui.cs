/*
 * Builds WPF controls for the app and captures a single still image of a window or display that
 * the user picks. Ui reads the interface catalog and icon paths from the Assets folder once, when
 * the type is first used. It translates every label through the current locale, then rewrites Mac
 * wording for this platform. Its click handlers send any exception to the workspace's Report
 * method. In WindowCapture, Pick returns a capture item, and Frame turns that item into a frozen
 * BitmapSource within a five-second limit. Snapshot passes that bitmap to Documents.Encode.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValtaFen.Core;

namespace ValtaFen.Windows;

/// <summary>
/// The workspace supplies the locale read by T and Direction, and it receives every exception
/// thrown by a button action.
/// </summary>
internal sealed class Ui(Workspace model)
{
    private static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "Assets");
    /// <summary>
    /// The outer key is a locale code and the inner key is the source text. If the file
    /// deserializes to null, the catalog is empty, so T returns the source text unchanged.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> catalog =
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Path.Combine(Assets, "InterfaceCatalog.json"))) ?? [];
    /// <summary>
    /// Each icon name maps to one or more path strings, which are parsed into geometries when the
    /// type initializes. Icon strokes all of them onto a 24-unit canvas.
    /// </summary>
    private static readonly Dictionary<string, Geometry[]> icons = JsonSerializer
        .Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Path.Combine(Assets, "icons.json")))!
        .ToDictionary(item => item.Key, item => item.Value.Select(Geometry.Parse).ToArray());
    /// <summary>
    /// Each entry pairs a locale code with the language's own name for itself. Only "ar" switches
    /// Direction to right-to-left.
    /// </summary>
    public static readonly (string Code, string Name)[] Languages = [
        ("en", "English"), ("ar", "العربية"), ("fr", "Français"), ("es", "Español"), ("de", "Deutsch"), ("it", "Italiano"),
        ("pt", "Português"), ("ja", "日本語"), ("ko", "한국어"), ("zh", "中文"), ("tr", "Türkçe"), ("hi", "हिन्दी"),
        ("nl", "Nederlands"), ("ru", "Русский"), ("uk", "Українська")];
    /// <summary>
    /// The word boundaries stop names such as "Macro" from matching. Platform tries the longer
    /// "macOS" alternative first, so it is not split into "Mac" plus "OS".
    /// </summary>
    private static readonly Regex mac = new("\\bmacOS\\b|\\bMac\\b", RegexOptions.Compiled);
    /// <summary>
    /// The shape is frozen once and shared by every element that Mark returns.
    /// </summary>
    private static readonly Geometry mark = Freeze(Geometry.Parse(
        "F0 M900,500 A400,400 0 1 0 100,500 A400,400 0 1 0 900,500 Z " +
        "M100,666 H305 C385,666 422,615 422,545 V310 C422,285 438,280 452,291 L525,344 C544,359 562,354 562,326 V266 C562,239 577,237 592,248 L699,328 C711,337 718,348 718,365 V469 C718,496 701,498 687,487 L614,434 C594,420 577,426 577,453 V555 C577,721 485,824 321,824 H100 Z"));

    /// <summary>
    /// FindResource throws if the key is missing, so every key passed here must exist in the
    /// application resources.
    /// </summary>
    public static Brush Color(string key) => (Brush)Application.Current.FindResource(key);

    // Resource files hold source terms. The passed terms are the source text.
    public string T(string text)
    {
        // Falls back to the source text when the locale has no catalog entry or the term is
        // missing from it.
        var translated = catalog.TryGetValue(model.Preferences.Locale, out var terms) && terms.TryGetValue(text, out var value) ? value : text;
        return Platform(translated);
    }

    /// <summary>
    /// Contains is a cheap pre-check that skips the regex for most strings. For example, "Use Mac
    /// shortcuts on macOS" becomes "Use PC shortcuts on Windows".
    /// </summary>
    internal static string Platform(string text) => text.Contains("Mac") || text.Contains("macOS")
        ? mac.Replace(text, match => match.Value == "macOS" ? "Windows" : "PC")
        : text;

    public FlowDirection Direction => model.Preferences.Locale == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public static Thickness Gap(double all) => new(all);
    public static Thickness Below(double amount) => new(0, 0, 0, amount);
    public static StackPanel Row() => new() { Orientation = Orientation.Horizontal };
    public static WrapPanel Wrap() => new() { Orientation = Orientation.Horizontal };
    public static StackPanel Column() => new();
    public static ScrollViewer Scroll(UIElement body) => new() { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    public TextBlock Text(string value, double size = 14, bool muted = false, bool translate = true) => new()
    {
        Text = translate ? T(value) : value,
        FontSize = size,
        Foreground = Color(muted ? "Muted" : "Text"),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    public TextBlock Heading(string value, double size = 28, bool translate = true)
    {
        var text = Text(value, size, translate: translate);
        text.FontWeight = FontWeights.SemiBold;
        text.Margin = Below(12);
        return text;
    }

    /// <summary>
    /// The label is translated for the visible text, the tooltip and the automation name, so screen
    /// readers get a name even for icon-only buttons.
    /// </summary>
    public Button Button(string label, Action action, string? icon = null, bool primary = false, bool iconOnly = false)
    {
        var button = new Button { Margin = new Thickness(0, 0, 8, 8), Foreground = primary ? Brushes.White : Color("Text") };
        if (primary)
        {
            button.Background = Color("Primary");
            button.MinHeight = 38;
            button.Padding = new Thickness(16, 7, 16, 7);
        }
        if (iconOnly)
        {
            button.Style = (Style)Application.Current.FindResource("Quiet");
            button.Margin = new Thickness(1, 0, 1, 0);
            button.ToolTip = T(label);
        }
        if (icon is null)
            button.Content = T(label);
        else
        {
            var content = Row();
            // The icon matches the text color: white on a primary button, muted otherwise.
            content.Children.Add(Icon(icon, 18, primary ? Brushes.White : Color("Muted")));
            if (!iconOnly)
            {
                var text = Text(label, translate: true);
                text.Margin = new Thickness(7, 0, 0, 0);
                content.Children.Add(text);
            }
            button.Content = content;
        }
        AutomationProperties.SetName(button, T(label));
        // Exceptions thrown synchronously by the action are reported instead of escaping the click
        // event.
        button.Click += (_, _) => { try { action(); } catch (Exception error) { model.Report(error); } };
        return button;
    }

    /// <summary>
    /// Disables the button while the task runs, so repeated clicks cannot start overlapping runs.
    /// The button is enabled again whether the task succeeds or fails.
    /// </summary>
    public Button TaskButton(string label, Func<Task> action, string? icon = null, bool primary = false, bool iconOnly = false)
    {
        // The lambda reads the button variable, which is assigned before any click can invoke it.
        // The async lambda becomes an Action, so its own try block has to catch and report
        // failures.
        Button? button = null;
        button = Button(label, async () =>
        {
            button!.IsEnabled = false;
            try { await action(); }
            catch (Exception error) { model.Report(error); }
            finally { button.IsEnabled = true; }
        }, icon, primary, iconOnly);
        return button;
    }

    public static FrameworkElement Icon(string name, int size, Brush color)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        // An unknown name leaves the canvas empty rather than throwing.
        if (icons.TryGetValue(name, out var paths))
            foreach (var data in paths)
                canvas.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = data,
                    Stroke = color,
                    StrokeThickness = 1.8,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                });

        // The Viewbox scales the fixed 24-unit canvas to the requested size.
        return new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// A frozen geometry cannot change, so one static instance can back many shapes.
    /// </summary>
    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    public static FrameworkElement Mark(double size, Brush? color = null)
    {
        // The 800-unit canvas is clipped to the circle inscribed in it. Anything the path draws
        // outside that circle is cut off.
        var canvas = new Canvas
        {
            Width = 800,
            Height = 800,
            ClipToBounds = true,
            Clip = new EllipseGeometry(new Point(400, 400), 400, 400)
        };
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = mark,
            Fill = color ?? Brushes.White,
            RenderTransform = new TranslateTransform(-100, -100)
        });
        var viewbox = new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(viewbox, "ValtaFen");
        return viewbox;
    }
    /// <summary>
    /// The pack URI loads the file from the application's Assets resources, not from disk.
    /// </summary>
    public static Image ImageResource(string file, double width) => new()
    {
        Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/{file}")), Width = width, Stretch = Stretch.Uniform
    };

    /// <summary>
    /// When height is 0, the box is single-line with natural height. Any positive height allows
    /// Return and fixes the box height.
    /// </summary>
    public TextBox Field(Panel panel, string label, string value, int limit, int height = 0)
    {
        var title = Text(label, 13, true);
        title.Margin = Below(4);
        panel.Children.Add(title);
        var box = new TextBox { Text = value, MaxLength = limit, AcceptsReturn = height > 0, Margin = Below(12) };
        if (height > 0) box.Height = height;
        AutomationProperties.SetName(box, T(label));
        panel.Children.Add(box);
        return box;
    }

    public CheckBox Check(Panel panel, string label, bool value)
    {
        var check = new CheckBox { Content = Text(label), IsChecked = value };
        panel.Children.Add(check);
        return check;
    }

    /// <summary>
    /// The label is only used as the automation name, exactly as passed, with no translation and no
    /// visible caption.
    /// </summary>
    public static ComboBox Choice(Panel panel, string label, IEnumerable<string> values, int selected)
    {
        var combo = new ComboBox { ItemsSource = values.ToArray(), SelectedIndex = selected, Margin = Below(12),
            HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 150 };
        AutomationProperties.SetName(combo, label);
        panel.Children.Add(combo);
        return combo;
    }
}

internal static class WindowCapture
{
    [System.Runtime.InteropServices.DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(nint adapter, int driver, nint software, uint flags, nint levels,
        uint levelCount, uint sdkVersion, out nint device, nint selectedLevel, nint context);
    [System.Runtime.InteropServices.DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint device, out nint result);

    public static async Task<global::Windows.Graphics.Capture.GraphicsCaptureItem> Pick(IntPtr owner)
    {
        // Fails with a message the user can read when the system does not support graphics
        // capture.
        if (!global::Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported()) throw new UserError("Windows Graphics Capture is unavailable in this session.");
        var picker = new global::Windows.Graphics.Capture.GraphicsCapturePicker();
        // A picker created from a desktop app needs an owner window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, owner);
        return await picker.PickSingleItemAsync();
    }
    public static async Task<Core.ImageContext> Snapshot(global::Windows.Graphics.Capture.GraphicsCaptureItem item, CancellationToken ct) =>
        Documents.Encode(await Frame(item, ct));
    public static async Task<BitmapSource> Frame(global::Windows.Graphics.Capture.GraphicsCaptureItem item, CancellationToken ct)
    {
        var size = item.Size;
        CheckSize(size.Width, size.Height);
        using var device = CreateDevice();
        // Uses a single buffer, because only one frame is needed. Being free-threaded, the pool
        // raises FrameArrived on a worker thread, not the UI thread.
        using var frames = global::Windows.Graphics.Capture.Direct3D11CaptureFramePool.CreateFreeThreaded(device,
            global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, size);
        using var capture = frames.CreateCaptureSession(item);
        capture.IsCursorCaptureEnabled = false;
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the
        // FrameArrived handler.
        var next = new TaskCompletionSource<global::Windows.Graphics.Capture.Direct3D11CaptureFrame>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void arrived(global::Windows.Graphics.Capture.Direct3D11CaptureFramePool pool, object? _)
        {
            try
            {
                // If the task already has a result, a later frame is disposed immediately so it
                // does not hold a pool buffer.
                if (pool.TryGetNextFrame() is { } frame && !next.TrySetResult(frame)) frame.Dispose();
            }
            catch (Exception error) { next.TrySetException(error); }
        }
        void closed(global::Windows.Graphics.Capture.GraphicsCaptureItem sender, object? _) =>
            next.TrySetException(new UserError("The selected window or display closed. Choose a source again."));
        frames.FrameArrived += arrived;
        item.Closed += closed;
        try
        {
            capture.StartCapture();
            // The deadline cancels after five seconds or when the caller cancels, whichever comes
            // first. Either way, the pending wait ends as canceled.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            using var registration = deadline.Token.Register(() => next.TrySetCanceled(deadline.Token));
            var frame = await next.Task;
            using var copied = await global::Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface)
                .AsTask(deadline.Token);
            CheckSize(copied.PixelWidth, copied.PixelHeight);
            // Four bytes per pixel in BGRA. For example, at 1920×1080 the stride is 7,680 and the
            // buffer is 8,294,400 bytes, and checked arithmetic throws instead of wrapping.
            var stride = checked(copied.PixelWidth * 4);
            var byteCount = checked(stride * copied.PixelHeight);
            var storage = new global::Windows.Storage.Streams.Buffer((uint)byteCount);
            copied.CopyToBuffer(storage);
            var bytes = new byte[byteCount];
            using (var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(storage)) reader.ReadBytes(bytes);
            // Bgr32 reads the same byte layout but ignores the fourth byte, so any alpha in the
            // capture is dropped.
            var result = BitmapSource.Create(copied.PixelWidth, copied.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgr32,
                null, bytes, stride);
            // The pool was sized from the item at the start. If the source has since shrunk, its
            // content is smaller than the surface, and the bitmap is cropped to the top-left
            // content area.
            var width = Math.Min(frame.ContentSize.Width, copied.PixelWidth);
            var height = Math.Min(frame.ContentSize.Height, copied.PixelHeight);
            CheckSize(width, height);
            if (width != copied.PixelWidth || height != copied.PixelHeight) result = new CroppedBitmap(result, new Int32Rect(0, 0, width, height));
            // A cancellation requested by the caller after the copy still wins over returning an
            // image.
            ct.ThrowIfCancellationRequested();
            // Freezing lets other threads use the bitmap.
            result.Freeze();
            return result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UserError("The selected source did not provide an image. Open it and try again.");
        }
        finally
        {
            frames.FrameArrived -= arrived;
            item.Closed -= closed;
            // TrySetCanceled returns false only when the task already completed. In that case, a
            // frame that was delivered is disposed here, whether or not it was used.
            if (next.TrySetCanceled() == false && next.Task.IsCompletedSuccessfully) next.Task.Result.Dispose();
        }
    }
    private static void CheckSize(int width, int height)
    {
        // The product is computed in long to avoid overflow. For example, 8000×4000 (32,000,000
        // pixels) passes, and 8000×5000 (40,000,000) is rejected.
        if (width < 1 || height < 1 || (long)width * height > 35_000_000L)
            throw new UserError("The selected source size cannot be captured.");
    }
    private static global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice CreateDevice()
    {
        const int d3d11SdkVersion = 7, hardware = 1, warp = 5, deviceBGRA = 32;
        // Tries a hardware device first and retries with the WARP software driver only if that
        // fails. The BGRA flag is requested in both cases.
        var hr = D3D11CreateDevice(0, hardware, 0, deviceBGRA, 0, 0, d3d11SdkVersion, out var device, 0, 0);
        if (hr < 0) hr = D3D11CreateDevice(0, warp, 0, deviceBGRA, 0, 0, d3d11SdkVersion, out device, 0, 0);
        Marshal.ThrowExceptionForHR(hr);
        nint dxgi = 0, inspectable = 0;
        try
        {
            // The IID requested here identifies the interface that
            // CreateDirect3D11DeviceFromDXGIDevice takes.
            var iid = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in iid, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out inspectable));
            return WinRT.MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            // Releases the raw references this method obtained, whether the conversion succeeded
            // or threw.
            if (inspectable != 0) Marshal.Release(inspectable);
            if (dxgi != 0) Marshal.Release(dxgi);
            Marshal.Release(device);
        }
    }
}
