/*
 * Hosts the desktop side of a tray-resident WPF app. It ties a shared Workspace model to a tray
 * menu, an overlay window and a dashboard window. Tray items, timers, app links and system lock or
 * suspend events all route into the model, and their failures are reported through it. It also
 * does full-screen or selected-source screenshots into image attachments, runs a zoomable image
 * preview window, and applies capture exclusion to every open window. The constructor subscribes
 * to model, updater and system events, and Quit removes the system subscriptions and shuts the
 * application down.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValtaFen.Core;
using Microsoft.Win32;

namespace ValtaFen.Windows;

internal sealed class Desktop
{
    private readonly Application application;
    private readonly HttpClient http;
    private readonly Workspace model;
    private readonly Dashboard dashboard;
    /// <summary>
    /// Tray icon whose tooltip and menu state UpdateTray keeps in step with the model on every
    /// Changed event.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon tray;
    private readonly System.Windows.Forms.ToolStripMenuItem listenItem;
    private readonly System.Windows.Forms.ToolStripMenuItem endItem;
    /// <summary>
    /// Application dispatcher, used to marshal SystemEvents callbacks onto the UI thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    /// <summary>
    /// At most one preview window at a time; its Closed handler sets this back to null only while
    /// it is still the current window.
    /// </summary>
    private Window? preview;
    /// <summary>
    /// Re-entry guard shared by both screenshot methods; a second request while one is running
    /// returns without doing anything.
    /// </summary>
    private bool capturing;
    /// <summary>
    /// Picked capture item; SelectApplication, ChooseScreenSource and ResetScreenSource keep at
    /// most one of this and selectedApplication non-null.
    /// </summary>
    private global::Windows.Graphics.Capture.GraphicsCaptureItem? selectedSource;
    private ApplicationCapture.Source? selectedApplication;
    private readonly System.Windows.Threading.DispatcherTimer imageExpiry;
    private readonly System.Windows.Threading.DispatcherTimer updateTimer;

    public static string Version => typeof(Desktop).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    /// <summary>
    /// The application choice wins, though the setters never leave both fields set.
    /// </summary>
    public string? ScreenSourceName =>
        selectedApplication?.Name ?? selectedSource?.DisplayName;

    public WindowsUpdater Updater { get; }
    public Overlay Overlay { get; }
    /// <summary>
    /// Set by a /referral link and cleared when the account scope becomes null.
    /// </summary>
    public string? PreviewReferral { get; private set; }
    /// <summary>
    /// Set once by Quit; ScopeChanged checks it so no page opens while shutting down.
    /// </summary>
    public bool Exiting { get; private set; }

    public Desktop(Application application, Workspace model, Storage settings, HttpClient http)
    {
        this.application = application;
        this.http = http;
        this.model = model;
        dispatcher = application.Dispatcher;
        Updater = new WindowsUpdater(http);
        dashboard = new Dashboard(this, model);
        Overlay = new Overlay(this, model, settings);
        // Creates the overlay's native window handle now, without showing it.
        new System.Windows.Interop.WindowInteropHelper(Overlay).EnsureHandle();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Show ValtaFen", null, (_, _) => Overlay.Open(true));
        // Menu actions that await go through Run, so their exceptions reach model.Report instead
        // of being lost.
        listenItem = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Add("Start listening", null, (_, _) => Run(Overlay.ToggleListening));
        endItem = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Add("End session", null, (_, _) => Run(model.Stop));
        menu.Items.Add("History", null, (_, _) => OpenPage("History"));
        menu.Items.Add("Settings", null, (_, _) => OpenPage("General"));
        menu.Items.Add("Reset overlay position", null, (_, _) => Overlay.ResetPosition());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit ValtaFen", null, (_, _) => Run(Quit));
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "ValtaFen.ico")),
            Text = "ValtaFen",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => Overlay.Open(true);
        model.Changed += UpdateTray;
        model.AccountChanged += ScopeChanged;
        Overlay.ShortcutChanged += dashboard.RefreshShortcuts;
        // SystemEvents is static, so these handlers keep this object reachable until Quit removes
        // them.
        SystemEvents.SessionSwitch += SessionSwitch;
        SystemEvents.PowerModeChanged += PowerChanged;
        imageExpiry = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Every 20 seconds, expires old images and closes the preview once its current image is no
        // longer previewable.
        imageExpiry.Tick += (_, _) =>
        {
            model.ExpireImages();
            if (previewID is Guid id && !model.PreviewableImages.Any(image => image.ContextID == id))
            {
                preview?.Close();
            }
        };
        imageExpiry.Start();
        Updater.Changed += Overlay.RefreshUpdate;
        updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        // Hourly background check; the task is discarded because CheckUpdateInBackground swallows
        // the expected failures.
        updateTimer.Tick += (_, _) => _ = CheckUpdateInBackground();
        updateTimer.Start();
        // Brings the tray in line with the model's current state before the first Changed event.
        UpdateTray();
    }

    /// <summary>
    /// Starting counts as listening in the tooltip, but the item reads "Start listening" until
    /// Live. It is disabled while the model is working, and End session is enabled only when Live
    /// or Paused.
    /// </summary>
    private void UpdateTray()
    {
        tray.Text = model.Phase == Listening.Starting || model.Phase == Listening.Live ? "ValtaFen · Listening" :
            model.Phase == Listening.Paused ? "ValtaFen · Paused" : "ValtaFen";
        listenItem.Text = model.Phase == Listening.Live ? "Pause listening" : model.Phase == Listening.Paused ? "Resume listening" : "Start listening";
        listenItem.Enabled = !model.Working;
        endItem.Enabled = model.Phase == Listening.Live || model.Phase == Listening.Paused;
    }

    /// <summary>
    /// Fire-and-forget wrapper for event handlers: every exception from the awaited function is
    /// passed to model.Report, and the caller never waits.
    /// </summary>
    private async void Run(Func<Task> function)
    {
        try { await function(); } catch (Exception e) { model.Report(e); }
    }

    /// <summary>
    /// Runs when the account changes. It drops the picked screen source, the preview and capture
    /// exclusion, then routes to Welcome when signed out, Audio setup when not onboarded, or else
    /// hides the dashboard and opens the overlay.
    /// </summary>
    private void ScopeChanged()
    {
        ResetScreenSource();
        preview?.Close();
        Native.Privacy(Overlay, false);
        Native.Privacy(dashboard, false);
        if (model.Accounts.Scope is null) PreviewReferral = null;
        // During Quit the cleanup above still runs, but no window is opened.
        if (Exiting) return;
        if (model.Accounts.Scope is null)
        {
            OpenPage("Welcome");
            return;
        }
        if (!model.Preferences.Onboarded)
        {
            OpenPage("Audio setup");
            return;
        }
        dashboard.Hide();
        Overlay.Open(true);
    }

    public bool HandleTutorialShortcut(int shortcut) => dashboard.HandleTutorialShortcut(shortcut);

    /// <summary>
    /// Same routing as ScopeChanged, plus an update check that runs in the background.
    /// </summary>
    public void ShowStartup()
    {
        _ = CheckUpdateInBackground();
        if (model.Accounts.Scope is null) OpenPage("Welcome");
        else if (!model.Preferences.Onboarded) OpenPage("Audio setup");
        else Overlay.Open(true);
    }

    public void OpenPage(string page)
    {
        // When signed out, Welcome is shown whatever page was asked for.
        dashboard.Navigate(model.Accounts.Scope is null ? "Welcome" : page);
        dashboard.Show();
        dashboard.Activate();
        // Exclusion is applied after Show; if it fails, PrivacyFailed turns it off on every
        // window.
        if (model.PrivacyRequested && !Native.Privacy(dashboard, true))
        {
            PrivacyFailed();
        }
    }

    private static void StartBrowser(Uri uri)
    {
        if (!(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) || uri.UserInfo.Length > 0)
        {
            throw new UserError("This address cannot be opened.");
        }
        // Shell execution hands the address to the default browser.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Network, cancellation, JSON and UserError failures are silently ignored; any other exception
    /// faults the returned task.
    /// </summary>
    private async Task CheckUpdateInBackground()
    {
        try { await Updater.Check(); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or UserError) { }
    }

    /// <summary>
    /// Nothing happens without a release, and it refuses while a session is not Idle or an answer
    /// is in progress. After the user confirms, it launches the installer and then quits; if Launch
    /// throws, Quit is not reached.
    /// </summary>
    public async Task InstallUpdate()
    {
        if (Updater.Release is null) return;
        if (model.Phase != Listening.Idle || model.Answering)
        {
            throw new UserError("Finish the session before installing an update.");
        }
        if (MessageBox.Show("Install the ValtaFen update now? The assistant will close while the installer opens.",
            "ValtaFen", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            return;
        }
        await Updater.Launch();
        await Quit();
    }

    /// <summary>
    /// The path is resolved against Links.Website, and the result still goes through StartBrowser's
    /// scheme check.
    /// </summary>
    public static void OpenPublic(string path) => StartBrowser(new Uri(Links.Website, path));

    public static void OpenSound(bool microphone)
    {
        // ms-settings URIs open Windows Settings: the microphone privacy page when microphone is
        // true, otherwise the sound page.
        Process.Start(new ProcessStartInfo(microphone ? "ms-settings:privacy-microphone" : "ms-settings:sound")
        { UseShellExecute = true });
    }

    /// <summary>
    /// Cancels any pending login first, so only one is in flight. If the browser cannot start, the
    /// new login is cancelled too and a UserError replaces the original exception.
    /// </summary>
    public async Task BeginLogin(string? provider = null, string? email = null)
    {
        if (model.Accounts.LoginPending) model.Accounts.CancelLogin();
        Uri uri = await model.Accounts.Begin(provider, email);
        try { StartBrowser(uri); }
        catch
        {
            model.Accounts.CancelLogin();
            throw new UserError("The default browser could not be opened.");
        }
        model.Say("Complete sign-in in your browser, then choose Open ValtaFen.");
    }

    /// <summary>
    /// Empty input is a plain launch and shows startup; input Links.Parse rejects, and unknown
    /// paths, are ignored.
    /// </summary>
    public async Task Handle(string raw)
    {
        if (raw.Length == 0) { ShowStartup(); return; }
        AppLink? link = Links.Parse(raw);
        if (link is null) return;
        try
        {
            switch (link.Path)
            {
                case "/auth/callback":
                    // A callback that arrives while already signed in is ignored.
                    if (model.Accounts.Scope is not null) return;
                    await model.Accounts.Exchange(link);
                    // The launch report is not awaited, so its outcome never delays or fails
                    // sign-in.
                    if (model.Accounts.Scope is AccountScope callbackScope) { _ = ReportLaunch(callbackScope); }
                    break;
                case "/auth/start":
                    ShowStartup();
                    // Starts a login only when signed out with none pending. The provider is
                    // passed only when it is exactly "google", otherwise null.
                    if (model.Accounts.Scope is null && !model.Accounts.LoginPending)
                    {
                        await BeginLogin(link.Query.GetValueOrDefault("provider") == "google" ? "google" : null,
                            link.Query.GetValueOrDefault("email"));
                    }
                    break;
                case "/billing/return": OpenPage("Billing"); break;
                case "/referral":
                    PreviewReferral = link.Query["code"];
                    OpenPage("Billing");
                    break;
                default: return;
            }
        }
        catch (Exception exception)
        {
            // Any failure sends a signed-out user back to Welcome before the error is reported.
            if (model.Accounts.Scope is null) OpenPage("Welcome");
            model.Report(exception);
        }
    }

    /// <summary>
    /// Posts an empty JSON object; every failure is discarded.
    /// </summary>
    private async Task ReportLaunch(AccountScope scope)
    {
        try { await model.Accounts.Send<object>(scope, "/v1/creator-launch", new { }); }
        catch { }
    }

    public async Task Billing(AccountScope scope, string? choice)
    {
        Uri url = await model.Billing.Open(scope, choice);
        // Re-checks the scope after the await, as the other scope-bound methods here do, before
        // opening the browser.
        model.Accounts.Verify(scope);
        StartBrowser(url);
        model.Say("Review and confirm any change in Stripe, then return to ValtaFen.");
    }

    /// <summary>
    /// Does nothing when signed out. Overlay, dashboard and any open preview are tried in order,
    /// stopping at the first failure. The request is recorded only after all succeed.
    /// </summary>
    public void ApplyPrivacy(bool on)
    {
        if (model.Accounts.Scope is null) return;
        if (!Native.Privacy(Overlay, on) ||
            !Native.Privacy(dashboard, on) ||
            preview is not null && !Native.Privacy(preview, on))
        {
            PrivacyFailed();
            return;
        }
        model.RequestPrivacy(on);
        model.Say(on
            ? "Capture exclusion requested. Verify what others can see before sharing."
            : "Capture exclusion is off.");
    }

    private void PrivacyFailed()
    {
        // The non-short-circuit & resets every window even when an earlier reset fails. cleared
        // ends false if any reset failed, which selects the stronger warning.
        bool cleared = Native.Privacy(Overlay, false) &
            Native.Privacy(dashboard, false);
        if (preview is not null)
        {
            cleared &= Native.Privacy(preview, false);
        }
        model.RequestPrivacy(false);
        model.Say(cleared
            ? "Windows could not apply capture exclusion."
            : "Capture exclusion state could not be verified. Restart ValtaFen before sharing.");
    }

    /// <summary>
    /// Returns null when there is no avatar URL, on a non-success status or other content type, or
    /// on the caught exceptions; any other exception propagates.
    /// </summary>
    public async Task<System.Windows.Media.Imaging.BitmapSource?> GetAvatar(string address, AccountScope scope)
    {
        Uri? url = Links.ProfileAvatar(address);
        if (url is null) return null;
        try
        {
            // Reads headers only, so status and content type are checked before any body is
            // downloaded.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, scope.Token);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType is not
                ("image/jpeg" or "image/png" or "image/webp")) return null;
            // Buffers at most 512 KiB; a larger body throws HttpRequestException, which the catch
            // below turns into null.
            await response.Content.LoadIntoBufferAsync(512 * 1024, scope.Token);
            await using Stream stream = await response.Content.ReadAsStreamAsync(scope.Token);
            System.Windows.Media.Imaging.BitmapImage image = new();
            image.BeginInit();
            // Decodes at 128 pixels wide instead of full size.
            image.DecodePixelWidth = 128;
            // OnLoad reads the whole stream inside EndInit, so the image stays usable after the
            // stream is disposed.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            // The image is returned only if the scope is still current after the awaits.
            model.Accounts.Verify(scope);
            return image;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or NotSupportedException or FormatException or OperationCanceledException)
        {
            return null;
        }
    }

    public async Task ChooseScreenSource()
    {
        AccountScope scope = model.Accounts.Require();
        // The picker is owned by the dashboard window. A null result means nothing was chosen, and
        // the previous selection stays.
        var selected = await WindowCapture.Pick(Native.Handle(dashboard));
        model.Accounts.Verify(scope);
        if (selected is not null)
        {
            selectedApplication = null;
            selectedSource = selected;
        }
    }

    public void ResetScreenSource()
    {
        selectedApplication = null;
        selectedSource = null;
    }

    public void SelectApplication(ApplicationCapture.Source source)
    {
        selectedSource = null;
        selectedApplication = source;
    }

    /// <summary>
    /// With nothing selected this falls back to a full-screen Screenshot. Otherwise it captures the
    /// picked item or application, limited to 20 attached images.
    /// </summary>
    public async Task ScreenshotFromSelection()
    {
        if (selectedSource is null && selectedApplication is null)
        {
            await Screenshot();
            return;
        }
        if (capturing) return;
        AccountScope scope = model.Accounts.Require();
        if (model.Images.Count >= 20) throw new UserError("Up to 20 images may be attached.");
        capturing = true;
        bool dashboardVisible = dashboard.IsVisible, overlayVisible = Overlay.IsVisible;
        // Copies the selection so a change during the awaits cannot affect this capture.
        var source = selectedSource;
        var applicationSource = selectedApplication;
        try
        {
            dashboard.Hide();
            Overlay.Hide();
            preview?.Close();
            // Waits 180 ms after hiding the windows so they are gone before the snapshot is taken.
            await Task.Delay(180, scope.Token);
            ImageContext image = applicationSource is null
                ? await WindowCapture.Snapshot(source!, scope.Token)
                : await ApplicationCapture.Snapshot(applicationSource, scope.Token);
            model.Accounts.Verify(scope);
            model.AddImages(image);
            model.Say("Screenshot attached for review. Send a question to include it.");
            Overlay.Open(false);
        }
        catch
        {
            // Windows come back only if the account did not change; the exception is rethrown
            // either way.
            if (scope == model.Accounts.Scope)
            {
                if (dashboardVisible) dashboard.Show();
                if (overlayVisible) Overlay.Open(false);
            }
            throw;
        }
        finally { capturing = false; }
    }

    /// <summary>
    /// Captures the whole monitor under the mouse pointer, blacks out protected windows, and
    /// attaches the result. The hidden windows come back in finally, and the overlay always opens
    /// if the account is unchanged.
    /// </summary>
    public async Task Screenshot()
    {
        if (capturing) return;
        AccountScope scope = model.Accounts.Require();
        if (model.Images.Count >= 20) throw new UserError("Up to 20 images may be attached.");
        capturing = true;
        System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;
        bool overlayVisible = Overlay.IsVisible, dashboardVisible = dashboard.IsVisible, imageVisible = preview?.IsVisible == true;
        var imageWindow = preview;
        try
        {
            if (overlayVisible) Overlay.Hide();
            if (dashboardVisible) dashboard.Hide();
            if (imageVisible) imageWindow!.Hide();
            await Task.Delay(180, scope.Token);
            model.Accounts.Verify(scope);
            // The pixel count is checked as a long to avoid overflow; 7680 × 4320 is 33,177,600
            // pixels and passes the 50,000,000 limit.
            if ((long)area.Width * area.Height > 50_000_000L) throw new UserError("The selected display is too large to capture.");
            using var bitmap = new System.Drawing.Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // Protected windows are listed both before and after the copy, and both sets are
            // blacked out, so one that appears or moves during the copy is still covered.
            var protectedWindows = ApplicationCapture.ProtectedWindows();
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(area.X, area.Y, 0, 0, area.Size,
                    System.Drawing.CopyPixelOperation.SourceCopy);
                foreach (System.Windows.Rect protectedWindow in protectedWindows.Concat(ApplicationCapture.ProtectedWindows()))
                {
                    // Screen rectangles are rounded outward, clipped to the monitor, then shifted
                    // into bitmap space. For a monitor at X = 1920, a window at X = 2000 lands at
                    // bitmap x = 80.
                    System.Drawing.Rectangle protectedArea = System.Drawing.Rectangle.Intersect(area,
                        System.Drawing.Rectangle.Ceiling(new System.Drawing.RectangleF((float)protectedWindow.X,
                            (float)protectedWindow.Y, (float)protectedWindow.Width,
                            (float)protectedWindow.Height)));
                    if (protectedArea.IsEmpty) continue;
                    protectedArea.Offset(-area.X, -area.Y);
                    graphics.FillRectangle(System.Drawing.Brushes.Black, protectedArea);
                }
            }
            // GetHbitmap creates a GDI bitmap that the caller owns; it is freed in the finally
            // after conversion.
            IntPtr handle = bitmap.GetHbitmap();
            try { model.AddImages(Documents.Encode(System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()))); }
            finally { DeleteObject(handle); }
            model.Say("Screenshot attached for review. Send a question to include it.");
        }
        finally
        {
            capturing = false;
            if (scope == model.Accounts.Scope)
            {
                if (dashboardVisible) dashboard.Show();
                // The preview is shown again only if it is still the same window that was hidden.
                if (imageVisible && preview == imageWindow) imageWindow!.Show();
                Overlay.Open(false);
            }
        }
    }

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);

    /// <summary>
    /// Replaces any open preview. The gallery is the given list, or the model's previewable images.
    /// If the image is not in the gallery, no window opens.
    /// </summary>
    public void Preview(ImageContext image, IReadOnlyList<ImageContext>? images = null)
    {
        preview?.Close();
        ImageContext[] gallery = images?.ToArray() ?? model.PreviewableImages.ToArray();
        int selected = Array.FindIndex(gallery, item => item.ContextID == image.ContextID);
        if (selected < 0) return;
        Ui ui = new(model);
        var window = new Window
        {
            Title = "ValtaFen · " + ui.T("Image preview"), Width = 940, Height = 700,
            Topmost = true, Background = Ui.Color("Base"), WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false, FlowDirection = ui.Direction, ResizeMode = ResizeMode.CanResize
        };
        var root = new System.Windows.Controls.DockPanel();
        var toolbar = Ui.Wrap();
        toolbar.Margin = new Thickness(12, 8, 12, 4);
        DockPanel.SetDock(toolbar, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(toolbar);
        var content = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, Margin = Ui.Gap(12) };
        var viewport = new System.Windows.Controls.ScrollViewer { Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center };
        root.Children.Add(viewport);
        // Zoom is a multiple of the fit size, clamped to 1–4.
        double zoom = 1;
        var fit = ui.Button("Fit", () => { });
        fit.Click += (_, _) => Zoom(1);
        // Cycles zoom 1 → 2 → 4 → 1.
        var zoomIn = ui.Button("Zoom in", () => Zoom(zoom < 2 ? 2 : zoom < 4 ? 4 : 1));
        void Zoom(double factor)
        {
            if (content.Source is not System.Windows.Media.Imaging.BitmapSource bitmap) return;
            zoom = Math.Clamp(factor, 1, 4);
            // fitScale never exceeds 1, so small images are not enlarged at zoom 1. For example,
            // 1920×1080 in a 940×600 viewport gives min(908/1920, 568/1080) ≈ 0.473, so zoom 2 is
            // about 1816 px wide.
            double fitScale = Math.Min(1, Math.Min(Math.Max(1, viewport.ActualWidth - 32) / bitmap.PixelWidth,
                Math.Max(1, viewport.ActualHeight - 32) / bitmap.PixelHeight));
            content.Width = bitmap.PixelWidth * fitScale * zoom;
            content.Height = bitmap.PixelHeight * fitScale * zoom;
            fit.IsEnabled = zoom > 1;
        }
        toolbar.Children.Add(fit);
        toolbar.Children.Add(zoomIn);
        fit.IsEnabled = false;
        // Reapplies the current zoom so the fit scale follows window resizes.
        viewport.SizeChanged += (_, _) => Zoom(zoom);
        content.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) { Zoom(zoom == 1 ? 2 : 1); e.Handled = true; } };
        content.IsManipulationEnabled = true;
        // Pinch zoom uses only the horizontal scale factor.
        content.ManipulationDelta += (_, e) => Zoom(zoom * e.DeltaManipulation.Scale.X);
        viewport.PreviewMouseWheel += (_, e) =>
        {
            if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control) return;
            // Ctrl+wheel multiplies the zoom by 1.25 or 0.8 per notch.
            Zoom(zoom * (e.Delta > 0 ? 1.25 : 0.8));
            e.Handled = true;
        };
        var position = ui.Text("", 13);
        position.Margin = new Thickness(9, 0, 13, 0);
        var previous = ui.Button("Previous image", () => { }, "arrow-left");
        var next = ui.Button("Next image", () => { }, "chevron-right");
        previous.Click += (_, _) => SelectPreview(selected - 1);
        next.Click += (_, _) => SelectPreview(selected + 1);
        toolbar.Children.Add(previous);
        toolbar.Children.Add(position);
        toolbar.Children.Add(next);
        toolbar.Children.Add(ui.Button("Close", window.Close));
        window.Content = root;
        // Ignores out-of-range indices. It records previewID so the expiry timer can close the
        // window, and resets zoom to fit for each image.
        void SelectPreview(int index)
        {
            if (index < 0 || index >= gallery.Length) return;
            selected = index;
            previewID = gallery[selected].ContextID;
            content.Source = Documents.Preview(gallery[selected], 0);
            Zoom(1);
            position.Text = $"{selected + 1} / {gallery.Length}";
            previous.IsEnabled = selected > 0;
            next.IsEnabled = selected + 1 < gallery.Length;
        }
        // Capture exclusion is applied once the native window exists.
        window.SourceInitialized += (_, _) =>
        {
            Native.Style(window);
            if (model.PrivacyRequested && !Native.Privacy(window, true)) PrivacyFailed();
        };
        // Only Escape and the arrow keys are marked handled; other keys pass through.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) window.Close();
            else if (e.Key == System.Windows.Input.Key.Left) SelectPreview(selected - 1);
            else if (e.Key == System.Windows.Input.Key.Right) SelectPreview(selected + 1);
            else return;
            e.Handled = true;
        };
        // Clears state only if this is still the current preview, so a replaced window closing
        // cannot clear its successor.
        window.Closed += (_, _) => { if (preview == window) { preview = null; previewID = null; } };
        preview = window;
        SelectPreview(selected);
        window.Show();
    }

    /// <summary>
    /// ContextID of the image shown in the preview, or null when no preview is open.
    /// </summary>
    private Guid? previewID;

    /// <summary>
    /// SystemEvents may be raised off the UI thread, so the pause is posted to the dispatcher; only
    /// lock and remote disconnect trigger it.
    /// </summary>
    private void SessionSwitch(object sender, SessionSwitchEventArgs args)
    {
        if (args.Reason == SessionSwitchReason.SessionLock || args.Reason == SessionSwitchReason.RemoteDisconnect)
        {
            dispatcher.BeginInvoke(() => Run(PauseForLock));
        }
    }

    private void PowerChanged(object sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Suspend) dispatcher.BeginInvoke(() => Run(PauseForLock));
    }

    /// <summary>
    /// Always closes the preview, but pauses only when a session is starting, live or already
    /// pausing.
    /// </summary>
    private async Task PauseForLock()
    {
        preview?.Close();
        if (model.Phase is Listening.Starting or Listening.Live or Listening.Pausing)
        {
            await model.Pause();
            model.Say("Paused for sleep or screen lock. Resume when ready.");
        }
    }

    public async Task Quit()
    {
        // Exiting makes repeat calls return at once.
        if (Exiting) return;
        Exiting = true;
        // The finally runs all teardown even if Stop throws; the exception still propagates
        // afterwards.
        try { await model.Stop(); }
        finally
        {
            model.Shutdown();
            imageExpiry.Stop();
            updateTimer.Stop();
            SystemEvents.SessionSwitch -= SessionSwitch;
            SystemEvents.PowerModeChanged -= PowerChanged;
            // Hides the icon before disposing it so it leaves the notification area.
            tray.Visible = false;
            tray.Dispose();
            preview?.Close();
            Overlay.Exit();
            application.Shutdown();
        }
    }
}
