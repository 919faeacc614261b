/*
 * Runs a topmost, borderless, semi-transparent floating window with a bottom toolbar of listening
 * and capture controls, a top composer for questions, and a middle pane that shows either the
 * answer under earlier turns or a live transcript. Almost all visible state is rebuilt by Refresh,
 * which runs on every model Changed event and after each local toggle; a 160 ms timer updates only
 * the clock and the audio level bars. Global hotkeys are registered once the window handle exists,
 * arrive as WM_HOTKEY in the Message hook, and call the same actions as the buttons. Window size
 * and a placement for each display are saved after moves and resizes. History temporarily replaces
 * the window Content with a panel built on demand, and Escape or Back restores root.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using Microsoft.Win32;
using ValtaFen.Core;

namespace ValtaFen.Windows;

sealed class Overlay : Window
{
    readonly Workspace model;
    readonly Desktop desktop;
    readonly Ui ui;
    readonly TextBox prompt;
    readonly TextBlock placeholder;
    readonly TextBlock status;
    readonly Ellipse statusDot;
    readonly DockPanel statusLine;
    readonly AnswerView rendered;
    readonly ScrollViewer responseScroll;
    readonly Border responsePane;
    readonly DockPanel attachmentsBar;
    readonly TextBlock attachmentCount;
    readonly DockPanel root;
    readonly StackPanel response = Ui.Column();
    readonly StackPanel priorTurns = Ui.Column();
    /// <summary>
    /// Prior turns as last drawn; RefreshTurns compares them by reference to skip rebuilding an
    /// unchanged list.
    /// </summary>
    Turn[] renderedTurns = Array.Empty<Turn>();
    readonly StackPanel tools = Ui.Row();
    readonly TranscriptPane transcript;
    readonly StackPanel images = Ui.Row();
    readonly Button send;
    readonly Button copyAnswer;
    readonly Button update;
    readonly Button upgrade;
    readonly Button answerLatest;
    /// <summary>
    /// True while an IME composition is open in the prompt, so Enter confirms the composition
    /// instead of submitting the question.
    /// </summary>
    bool composing;
    /// <summary>
    /// Null until the first Refresh, so the app mark is always drawn once; after that it is redrawn
    /// only when the theme flips.
    /// </summary>
    bool? markLight;
    readonly TextBlock timerText;
    readonly ProgressBar micLevel;
    readonly ProgressBar outputLevel;
    readonly System.Windows.Threading.DispatcherTimer statusTimer;
    readonly DockPanel composer;
    readonly DockPanel toolbar;
    readonly Button pause;
    readonly Button stop;
    readonly Button eye;
    readonly Button listen;
    readonly Button history;
    readonly Button modes;
    readonly Button app;
    readonly Button language;
    readonly Button transcriptToggle;
    readonly StackPanel continuationBar;
    bool showTranscript;
    /// <summary>
    /// Height used whenever the response pane or history is shown; the compact height is computed
    /// in Refresh instead.
    /// </summary>
    double userHeight = 385;
    /// <summary>
    /// Hides the answer, prior turns and copy button without discarding them; Escape and the
    /// Collapse button set it.
    /// </summary>
    bool collapseAnswer;
    /// <summary>
    /// Whether the response scroll sits at the bottom, so streamed text keeps following only while
    /// the user has not scrolled up.
    /// </summary>
    bool answerAtEnd = true;
    /// <summary>
    /// The answer text from the last Refresh; a change clears the "Copied" label.
    /// </summary>
    string? lastAnswer;
    /// <summary>
    /// Zero until SourceInitialized; Register does nothing while it is zero.
    /// </summary>
    IntPtr window;
    readonly List<Shortcut> hotkeys;
    readonly Storage settings;
    string? failure;
    /// <summary>
    /// The Closing handler hides the window instead of closing it unless Exit has set this flag.
    /// </summary>
    bool canClose;
    /// <summary>
    /// Set while Refresh runs, so that Height changes made by Refresh are not recorded as the
    /// user's chosen height.
    /// </summary>
    bool refreshing;
    bool copied;
    /// <summary>
    /// ContextIDs of the thumbnails currently drawn, compared with the model so the strip is
    /// rebuilt only when attachments change.
    /// </summary>
    Guid[] imageIDs = Array.Empty<Guid>();
    /// <summary>
    /// Makes the first-render placement run once, not again on later renders.
    /// </summary>
    bool positionSet;
    /// <summary>
    /// Saved placements keyed by display device name, so each monitor remembers its own position.
    /// </summary>
    readonly Dictionary<string, Native.Placement> positions;
    string historyQuery = "";
    /// <summary>
    /// Session whose detail is shown in history; null means the searchable list is shown.
    /// </summary>
    Session? visibleRecord;
    /// <summary>
    /// Chooses transcript over summary in the history detail view.
    /// </summary>
    bool visibleTranscript;

    /// <summary>
    /// The order is load-bearing: hotkey IDs are index + 1, the Message switch maps indices 0 to 5
    /// to actions, and indices 6 to 9 (the arrows) also get a second, larger-step hotkey with ID
    /// index + 5.
    /// </summary>
    readonly static Shortcut[] Defaults =
    [
        new("Show or hide assistant", Key.Space),
        new("Focus composer", Key.Enter),
        new("Answer now", Key.A),
        new("Pause or resume listening", Key.P),
        new("End session", Key.S),
        new("Attach screenshot", Key.C),
        new("Move left", Key.Left),
        new("Move right", Key.Right),
        new("Move up", Key.Up),
        new("Move down", Key.Down),
    ];

    /// <summary>
    /// Raised after a shortcut change or reset has been registered and saved, so settings screens
    /// can redraw.
    /// </summary>
    public event Action? ShortcutChanged;

    public IReadOnlyList<Shortcut> Shortcuts => hotkeys;
    /// <summary>
    /// The prefix matches the modifiers Register uses: index 0 with Space reads "Ctrl + Shift +
    /// Space", and index 2 with A reads "Ctrl + Alt + A".
    /// </summary>
    public string ShortcutLabel(int index) =>
        (index == 0 ? "Ctrl + Shift + " : "Ctrl + Alt + ") +
        hotkeys[index].Key.ToString();

    /// <summary>
    /// Message for the last shortcut that failed to register during the most recent Register pass,
    /// or null.
    /// </summary>
    public string? ShortcutFailure => failure;

    /// <summary>
    /// Builds the whole element tree, wires events, and ends with one Refresh; every control
    /// Refresh touches must exist before that final call.
    /// </summary>
    public Overlay(Desktop desktop, Workspace model, Storage settings)
    {
        this.desktop = desktop;
        this.model = model;
        this.settings = settings;
        // A missing placements entry starts from an empty map, so lookups fall back to the default
        // placement.
        positions = settings.Read<Dictionary<string, Native.Placement>>("placements")
            ?? new();
        ui = new(model);
        var saved = settings.Read<List<Shortcut>>("shortcuts");
        // Saved shortcuts are used only when their count equals Defaults, keeping the index-based
        // hotkey IDs and the action switch aligned; any other count falls back to a fresh copy of
        // the defaults.
        hotkeys = saved?.Count == Defaults.Length ? saved : Defaults.ToList();
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = "ValtaFen";
        Width = 728;
        MinWidth = 540;
        MaxWidth = 1500;
        var savedSize = settings.Read<PanelSize>("overlay-size");
        if (savedSize != null)
        {
            // Only finite saved values are applied, and they are clamped: a saved width of 2000
            // becomes 1500, and a saved height of 150 becomes 200.
            if (double.IsFinite(savedSize.Width)) Width = Math.Clamp(savedSize.Width, MinWidth, MaxWidth);
            if (double.IsFinite(savedSize.ExpandedHeight)) userHeight = Math.Clamp(savedSize.ExpandedHeight, 200, 900);
        }
        // Starts at the compact height; Refresh computes the real height from what is visible.
        Height = 112;
        MinHeight = 108;
        MaxHeight = 900;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // A caption height of zero removes system dragging from the top edge, while the 6-pixel
        // resize border keeps the frameless window resizable.
        WindowChrome.SetWindowChrome(this, new WindowChrome {
            CaptionHeight = 0,
            ResizeBorderThickness = new(6),
            GlassFrameThickness = new(0)
        });
        // Showing the overlay does not take focus from the application the user is working in.
        ShowActivated = false;
        Background = new SolidColorBrush(Color.FromRgb(34, 34, 36));
        root = new DockPanel { LastChildFill = true };
        Content = root;
        var toolbar = new DockPanel {
            Background = Dashboard.Brush(0x151618),
            MinHeight = 54,
            Margin = new(0),
            LastChildFill = true
        };
        this.toolbar = toolbar;
        // The toolbar is the first bottom-docked child, so it takes the outermost bottom edge; the
        // status line, upgrade button, attachments and level bars added later stack above it.
        DockPanel.SetDock(toolbar, Dock.Bottom);
        root.Children.Add(toolbar);
        // The settings and language buttons both open the same General page.
        app = ui.Button("Settings", () => desktop.OpenPage("General"), "settings-01",
            iconOnly: true);
        language = ui.Button("App language", () => desktop.OpenPage("General"),
            "translate-01", iconOnly: true); language.Margin = new(12, 0, 1, 0);
        toolbar.Children.Add(language);
        toolbar.Children.Add(app);
        // One button with three roles: during a session it toggles transcript and chat, when idle
        // with no answer it opens history, and otherwise it starts a new chat. The pill label
        // built in Refresh follows the same rules.
        history = ui.Button("History", () =>
        {
            if (model.Phase != Listening.Idle)
            {
                showTranscript = !showTranscript;
                Refresh();
            }
            else if (model.AnswerText.Length == 0) ShowHistory();
            else Safely(model.NewChat);
        }, "book-open-01");
        history.Style = (Style)Application.Current.FindResource("Quiet");
        history.Background = Dashboard.Brush(0x26272a);
        history.Padding = new(12, 0, 5, 0);
        history.MinHeight = 36;
        history.Height = 36;
        history.Margin = new(8, 0, 12, 0);
        DockPanel.SetDock(history, Dock.Right);
        toolbar.Children.Add(history);
        // Shown only when the updater reports a release; see RefreshUpdate.
        update = ui.TaskButton("Update", desktop.InstallUpdate, null, primary: true);
        DockPanel.SetDock(update, Dock.Right);
        toolbar.Children.Add(update);
        RefreshUpdate();
        // tools is the toolbar's last child, so it fills the space between the left and right
        // buttons and centers its icons in it.
        tools.HorizontalAlignment = HorizontalAlignment.Center;
        toolbar.Children.Add(tools);
        tools.Children.Add(ui.Button("Upload images", Import, "upload-01", iconOnly: true));
        tools.Children.Add(ui.TaskButton("Attach screenshot", desktop.Screenshot,
               "camera-01", iconOnly: true));
        // Toggles the privacy request; the icon, tooltip and taskbar visibility follow in Refresh.
        eye = ui.Button("Exclude from screen sharing", () =>
            desktop.ApplyPrivacy(!model.PrivacyRequested), "eye", iconOnly: true);
        tools.Children.Add(eye);
        modes = ui.Button("Modes", ShowModes, "grid-01", iconOnly: true);
        tools.Children.Add(modes);
        tools.Children.Add(new Border {
            Width = 1,
            Height = 22,
            Margin = new(6, 0, 6, 0),
            Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255))
        });
        listen = ui.TaskButton("Start listening", ToggleListening, "recording-01",
            iconOnly: true);
        tools.Children.Add(listen);
        transcriptToggle = ui.Button("Transcript", () =>
        { showTranscript = !showTranscript; Refresh(); }, "message-chat-circle",
            iconOnly: true);
        transcriptToggle.Visibility = Visibility.Collapsed;
        // Pause and listen both call ToggleListening; Refresh shows only one of them, depending on
        // whether the session is live.
        pause = ui.TaskButton("Pause", ToggleListening, "pause", iconOnly: true);
        tools.Children.Add(pause);
        stop = ui.TaskButton("End session", StopAndReview, "stop-circle",
            iconOnly: true);
        // The default icon is replaced by a white disc holding a small dark square.
        stop.Content = new Grid {
            Width = 28,
            Height = 28,
            Children =
            {
                new Ellipse { Fill = Brushes.White },
                new Border { Width = 10, Height = 10, CornerRadius = new(2),
                    Background = Dashboard.Brush(0x202425) }
            }
        };
        timerText = ui.Text("", 12, true, false);
        timerText.FontWeight = FontWeights.Medium; timerText.Margin = new(6, 0, 3, 0);
        // Large count-ups need a durable width so the centered clock never jitters.
        timerText.MinWidth = 37;
        tools.Children.Add(stop);
        tools.Children.Add(timerText);
        // Make the already empty compact island drag only out of blank space;
        // every show/ask/copy/privacy action remains an exact hit target.
        toolbar.MouseLeftButtonDown += (_, args) =>
        {
            if (ReferenceEquals(args.Source, toolbar) &&
                args.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        // Right-click anywhere on the toolbar opens the overlay menu.
        toolbar.MouseRightButtonUp += (_, _) => ShowOverlayMenu(toolbar);

        var composer = new DockPanel {
            Background = Dashboard.Brush(0x4a4b4e),
            Margin = new(0),
            MinHeight = 58
        };
        this.composer = composer;
        // Inserting at index 0 makes the composer dock to the top before any other child, so it
        // always takes the full width.
        DockPanel.SetDock(composer, Dock.Top); root.Children.Insert(0, composer);
        // The send button cancels while an answer streams; otherwise it submits, and failures are
        // reported to the model instead of escaping the async handler.
        send = ui.Button("Ask", async () =>
        {
            if (model.Answering) { model.CancelAnswer(); return; }
            try { await Submit(); } catch (Exception error) { model.Report(error); }
        }, "corner-down-left", iconOnly: true);
        send.Margin = new(6, 0, 16, 0);
        send.Width = send.Height = 34;
        send.Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
        send.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(send, Dock.Right); composer.Children.Add(send);
        copyAnswer = ui.Button("Copy answer", CopyAnswer, "clipboard-check");
        copyAnswer.Margin = new(6, 0, 0, 0);
        copyAnswer.VerticalAlignment = VerticalAlignment.Center;
        copyAnswer.Style = (Style)Application.Current.FindResource("Quiet");
        copyAnswer.Padding = new(10, 0, 10, 0);
        DockPanel.SetDock(copyAnswer, Dock.Right); composer.Children.Add(copyAnswer);
        // The placeholder overlays the prompt in the same grid cell; making it not hit-testable
        // lets clicks reach the TextBox underneath.
        var promptHost = new Grid { Margin = new(18, 0, 0, 0) };
        placeholder = ui.Text("Ask about your interview…", 16, true, true);
        placeholder.IsHitTestVisible = false;
        placeholder.Margin = new(0);
        placeholder.TextWrapping = TextWrapping.NoWrap; placeholder.TextTrimming = TextTrimming.CharacterEllipsis;
        // AcceptsReturn allows multi-line input, but PreviewKeyDown takes plain Enter for
        // submitting, so only Enter with a modifier reaches the TextBox.
        prompt = new TextBox {
            AcceptsReturn = true,
            MaxLength = 4000,
            FontSize = 16,
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            MaxHeight = 125,
            MinHeight = 0,
            Padding = new(0, 4, 0, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(prompt, "Question");
        promptHost.Children.Add(prompt); promptHost.Children.Add(placeholder);
        composer.Children.Add(promptHost);
        // The placeholder shows only while the prompt is empty.
        prompt.TextChanged += (_, _) =>
            placeholder.Visibility = prompt.Text.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        // TSF commits input asynchronously, often after the Handled
        // PreviewKeyDown event that starts a composition; the committed
        // TextInput event is the only completion signal.
        TextCompositionManager.AddPreviewTextInputStartHandler(prompt,
            (_, _) => composing = true);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(prompt,
            (_, _) => composing = true);
        TextCompositionManager.AddPreviewTextInputHandler(prompt,
            (_, _) => composing = false);
        // Losing focus ends any pending composition state so the next Enter is not ignored.
        prompt.LostKeyboardFocus += (_, _) => composing = false;
        prompt.PreviewKeyDown += async (_, args) => {
            // Enter is taken only when no modifier is held and no composition is pending; anything
            // else falls through to normal text editing.
            if (args.Key != Key.Enter || composing || Keyboard.Modifiers != ModifierKeys.None)
                return;
            args.Handled = true;
            try { await Submit(); } catch (Exception error) { model.Report(error); }
        };
        // The polite live setting lets screen readers announce status changes without
        // interrupting.
        status = ui.Text("", 11, true, true);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.TextWrapping = TextWrapping.NoWrap;
        statusDot = new() {
            Width = 5,
            Height = 5,
            Margin = new(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        statusLine = new DockPanel { Height = 26, Background = Dashboard.Brush(0x151618) };
        var statusRow = Ui.Row(); statusRow.Margin = new(18, 0, 18, 0);
        statusRow.VerticalAlignment = VerticalAlignment.Center;
        statusRow.Children.Add(statusDot); statusRow.Children.Add(status);
        statusLine.Children.Add(statusRow);
        DockPanel.SetDock(statusLine, Dock.Bottom); root.Children.Add(statusLine);
        // Shown by Refresh only when the model needs an upgrade; it adds 40 to the compact height.
        upgrade = ui.Button("Upgrade to continue", () => desktop.OpenPage("Billing"),
            primary: true);
        DockPanel.SetDock(upgrade, Dock.Bottom); root.Children.Add(upgrade);
        attachmentsBar = new DockPanel {
            Background = Ui.Color("Panel"),
            Margin = new(0, 1, 0, 0),
            MinHeight = 80
        };
        DockPanel.SetDock(attachmentsBar, Dock.Bottom);
        // Shows the attachment count against the limit of 20 that Import enforces.
        attachmentCount = ui.Text("", 12, true, true); attachmentCount.Margin = new(8, 0, 13, 0);
        DockPanel.SetDock(attachmentCount, Dock.Right);
        attachmentsBar.Children.Add(attachmentCount);
        var add = ui.Button("Add images", Import, "plus", iconOnly: true);
        DockPanel.SetDock(add, Dock.Right); attachmentsBar.Children.Add(add);
        images.Margin = new(10, 5, 4, 3);
        // Thumbnails scroll sideways only, keeping the bar at a fixed height.
        attachmentsBar.Children.Add(new ScrollViewer {
            Content = images,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        root.Children.Add(attachmentsBar);
        response.Margin = new(12, 6, 12, 7);
        var responseActions = Ui.Wrap();
        responseActions.Children.Add(ui.Button("Collapse answer", () =>
        { collapseAnswer = true; Refresh(); }, "chevron-right"));
        responseActions.Children.Add(ui.Button("New chat", () => Safely(model.NewChat),
            "plus"));
        // Although it is built next to the response actions, this button goes into the toolbar and
        // is visible only during a live or paused session.
        answerLatest = ui.TaskButton("Answer latest question", model.AnswerLatest,
            "corner-down-left", iconOnly: true);
        tools.Children.Add(answerLatest);
        response.Children.Add(responseActions);
        // Visible only when the model reports an interrupted answer; continuing also expands a
        // collapsed answer first.
        continuationBar = Ui.Row();
        continuationBar.Children.Add(ui.Text("Answer paused", 12, true, true));
        var continueAnswer = ui.TaskButton("Continue answer", async () =>
        { collapseAnswer = false; await model.ContinueAnswer(); }, primary: true);
        continueAnswer.Margin = new(12, 0, 0, 0);
        continuationBar.Children.Add(continueAnswer);
        response.Children.Add(continuationBar);
        // The current answer is drawn after priorTurns, so the latest reply sits at the bottom of
        // the scroll.
        rendered = new();
        AutomationProperties.SetName(rendered, "Answer");
        response.Children.Add(priorTurns);
        response.Children.Add(rendered);
        // The transcript labels the "system" track as Meeting and every other track as Me.
        transcript = new(ui, track => ui.T(track == "system" ? "Meeting" : "Me"));
        micLevel = new ProgressBar { Maximum = 1, Height = 4, Margin = Ui.Below(6),
            ToolTip = ui.T("Microphone level") };
        outputLevel = new ProgressBar { Maximum = 1, Height = 4, Margin = Ui.Below(6),
            ToolTip = ui.T("Computer audio level") };
        AutomationProperties.SetName(micLevel, ui.T("Microphone level"));
        AutomationProperties.SetName(outputLevel, ui.T("Computer audio level"));
        DockPanel.SetDock(micLevel, Dock.Bottom); DockPanel.SetDock(outputLevel, Dock.Bottom);
        // Added after the status and attachment rows, so the two level bars stack directly above
        // them, with the mic bar on top.
        root.Children.Add(outputLevel); root.Children.Add(micLevel);
        responseScroll = Ui.Scroll(response);
        // When content grows and the view was pinned, it scrolls to the end; when the user
        // scrolls, pinning is recomputed with 5 units of slack, so an offset of 396 out of 400
        // counts as at the end.
        responseScroll.ScrollChanged += (_, args) =>
        {
            if (args.ExtentHeightChange != 0 && answerAtEnd) responseScroll.ScrollToEnd();
            else if (args.VerticalChange != 0)
                answerAtEnd = responseScroll.VerticalOffset >=
                    responseScroll.ScrollableHeight - 5;
        };
        // Refresh swaps this border's child between the answer scroll and the transcript.
        responsePane = new() { Child = responseScroll };
        root.Children.Add(responsePane);
        // Closing only hides the window until Exit allows a real close, so the overlay and its
        // hotkeys survive a close request.
        Closing += (_, args) =>
        {
            if (canClose) return;
            args.Cancel = true;
            Hide();
        };
        // The native handle exists only from this point, so the message hook and the first hotkey
        // registration must happen here.
        SourceInitialized += (_, _) =>
        {
            window = Native.Handle(this);
            Native.Style(this);
            HwndSource.FromHwnd(window)?.AddHook(Message);
            Register();
        };
        // This is a static event, so Exit unsubscribes from it.
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
        // Records the height only when the user resizes an expanded overlay; resizes made by
        // Refresh are skipped through the refreshing flag.
        SizeChanged += (_, _) =>
        {
            if (!refreshing && (responsePane.Visibility == Visibility.Visible ||
                images.Visibility == Visibility.Visible))
                userHeight = ActualHeight;
        };
        // The first placement waits for rendering so real sizes are known, and then uses the saved
        // placement for the display under the cursor, if there is one.
        ContentRendered += (_, _) =>
        {
            if (positionSet) return;
            // Fit and center once geometry is real, using the screen under the cursor.
            var display = System.Windows.Forms.Screen.FromPoint(
                System.Windows.Forms.Cursor.Position).DeviceName;
            Native.Move(this, 0, 0, true,
                positions.GetValueOrDefault(display));
            positionSet = true;
        };
        // Escape leaves history if it is open; otherwise it drops keyboard focus and collapses
        // both the answer and the transcript.
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape) return;
            if (!ReferenceEquals(Content, root)) { CloseHistory(); args.Handled = true; return; }
            Keyboard.ClearFocus();
            collapseAnswer = true;
            showTranscript = false;
            Refresh();
            args.Handled = true;
        };
        // Drives only RefreshLiveStatus, so the clock and level bars update without a full
        // Refresh.
        statusTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
        statusTimer.Tick += (_, _) => RefreshLiveStatus();
        statusTimer.Start();
        model.Changed += Refresh;
        // On an account switch, history and the typed prompt are cleared and the overlay is
        // hidden.
        model.AccountChanged += () =>
        {
            CloseHistory();
            prompt.Clear();
            Hide();
        };
        Refresh();
    }

    /// <summary>
    /// Shows "Copied" for two seconds; if the answer changes in the meantime, Refresh clears the
    /// flag earlier. Empty answers are ignored.
    /// </summary>
    async void CopyAnswer()
    {
        var text = model.AnswerText;
        if (text.Length == 0) return;
        try {
            Clipboard.SetText(AnswerDocument.CopyText(text));
            copied = true; Refresh();
            await Task.Delay(2_000); copied = false; Refresh();
        } catch (Exception error) { model.Report(error); }
    }

    /// <summary>
    /// Without an account scope, the welcome page opens instead of the overlay; focus goes to the
    /// prompt only when the main content, not history, is showing.
    /// </summary>
    public void Open(bool focus)
    {
        if (model.Accounts.Scope == null) { desktop.OpenPage("Welcome"); return; }
        Show();
        Native.Move(this, 0, 0, false);
        if (focus) { Activate(); if (ReferenceEquals(Content, root)) prompt.Focus(); }
    }

    /// <summary>
    /// Enables a real close, stops the timer and detaches the static display event before closing.
    /// </summary>
    public void Exit()
    {
        canClose = true;
        statusTimer.Stop();
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        Close();
    }

    /// <summary>
    /// Called at construction and can be called again when an update becomes available.
    /// </summary>
    public void RefreshUpdate() =>
        update.Visibility = desktop.Updater.Release == null
            ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The move is posted to the dispatcher instead of running inside the system event callback.
    /// </summary>
    void DisplayChanged(object? sender, EventArgs arguments) =>
        Dispatcher.BeginInvoke(() => Native.Move(this, 0, 0, false));

    /// <summary>
    /// Restores the default width and expanded height, forgets the saved size, then places the
    /// window afresh and saves that placement for the current display.
    /// </summary>
    public void ResetPosition()
    {
        Width = 728;
        userHeight = 385;
        Safely(() => settings.Delete("overlay-size"));
        Open(false);
        Refresh();
        Native.Move(this, 0, 0, true);
        SavePosition();
    }

    /// <summary>
    /// Does nothing when no placement can be read; otherwise it overwrites the entry for that
    /// display and saves the whole map.
    /// </summary>
    void SavePosition()
    {
        if (Native.Position(this) is not { } placement) return;
        positions[placement.Display] = placement;
        Safely(() => settings.Write("placements", positions));
    }

    /// <summary>
    /// Runs an action and reports any exception through the model instead of letting it reach the
    /// UI thread.
    /// </summary>
    void Safely(Action action)
    {
        try { action(); } catch (Exception error) { model.Report(error); }
    }

    /// <summary>
    /// The first entry has no action, so it is disabled and serves as a hint.
    /// </summary>
    void ShowOverlayMenu(FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target };
        Item("Drag the toolbar to move");
        Item("Reset overlay position", ResetPosition);
        Item("Expand answer", () => { collapseAnswer = false; Refresh(); });
        Item("Choose screen sources", () => desktop.OpenPage("Sources"));
        Item("History", ShowHistory);
        Item("New chat", () => Safely(model.NewChat));
        menu.IsOpen = true;

        void Item(string label, Action? action = null)
        {
            var item = new MenuItem { Header = ui.T(label), IsEnabled = action != null };
            item.Click += (_, _) => action?.Invoke();
            menu.Items.Add(item);
        }
    }

    bool IsActive(Mode x) => x.ID == model.Options.ActiveMode;
    /// <summary>
    /// Recent modes come first, and IDs that no longer exist are dropped by OfType; with recents
    /// ["b","x"] and modes a, b, c, the menu lists b, a, c.
    /// </summary>
    void ShowModes()
    {
        var menu = new ContextMenu { PlacementTarget = modes };
        // Recently used modes come first, followed by every other mode once.
        foreach (var mode in (model.Options.RecentModes ?? Array.Empty<string>())
            .Select(id => model.Modes.FirstOrDefault(x => x.ID == id))
            .OfType<Mode>()
            .Concat(model.Modes)
            .DistinctBy(x => x.ID)) {
            var item = new MenuItem {
                Header = ui.T(mode.Name),
                IsCheckable = true,
                IsChecked = mode.ID == model.Options.ActiveMode
            };
            item.Click += (_, _) => Safely(() => model.ActivateMode(mode.ID));
            menu.Items.Add(item);
        }
        var manage = new MenuItem { Header = ui.T("Manage modes") };
        manage.Click += (_, _) => desktop.OpenPage("Modes");
        menu.Items.Add(manage);
        menu.IsOpen = true;
    }

    /// <summary>
    /// The account is captured before awaiting Stop; history opens only if the same account is
    /// still active and listening has fully stopped.
    /// </summary>
    async Task StopAndReview()
    {
        var owner = model.Accounts.Scope;
        await model.Stop();
        // The owner check prevents resurfacing notes left by a switched account.
        if (ReferenceEquals(owner, model.Accounts.Scope) && owner != null &&
            model.Phase == Listening.Idle) ShowHistory();
    }

    /// <summary>
    /// Minutes are not wrapped into hours, so 75 minutes 3 seconds shows as "75:03". Level bars
    /// appear only while the transcript is shown and their source is enabled.
    /// </summary>
    void RefreshLiveStatus()
    {
        timerText.Visibility = model.Phase is Listening.Live or Listening.Paused
            ? Visibility.Visible : Visibility.Collapsed;
        timerText.Text = $"{(int)model.Elapsed.TotalMinutes:00}:{model.Elapsed.Seconds:00}";
        micLevel.Visibility = showTranscript && model.Options.Microphone
            ? Visibility.Visible : Visibility.Collapsed;
        outputLevel.Visibility = showTranscript && model.Options.ComputerAudio
            ? Visibility.Visible : Visibility.Collapsed;
        micLevel.Value = model.Level("microphone");
        outputLevel.Value = model.Level("system");
    }

    /// <summary>
    /// Starting or Live pauses; any other phase first needs audio consent, sending the user to
    /// audio setup until it is given.
    /// </summary>
    public async Task ToggleListening()
    {
        if (model.Accounts.Scope == null) { desktop.OpenPage("Welcome"); return; }
        if (model.Phase is Listening.Starting or Listening.Live)
            await model.Pause();
        else if (!model.Options.AudioConsent)
            desktop.OpenPage("Audio setup");
        else await model.StartOrResume();
    }

    /// <summary>
    /// The prompt is cleared before awaiting, so the user can type while the answer streams; an
    /// empty prompt is still passed to Request.
    /// </summary>
    async Task Submit()
    {
        // Enter can race the disabled button; while an answer is streaming,
        // ignore an accidental second submit so the typed question stays untouched.
        if (model.Answering) return;
        var text = prompt.Text;
        prompt.Clear();
        collapseAnswer = false;
        answerAtEnd = true;
        await model.Request(text, "answer");
    }

    /// <summary>
    /// Attachments are capped at 20 in total: with 18 attached and 3 chosen, 3 exceeds the 2 free
    /// slots, so the UserError is reported and nothing is added.
    /// </summary>
    void Import()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp", Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        Safely(() => {
            if (dialog.FileNames.Length > 20 - model.Images.Count)
                throw new UserError("Up to 20 images may be attached.");
            model.AddImages(dialog.FileNames.Select(Documents.ReadImage));
        });
    }

    /// <summary>
    /// Rebuilds every visible property from the model and local flags; it is safe to call
    /// repeatedly because the thumbnails, prior turns and app mark are rebuilt only when their
    /// inputs change.
    /// </summary>
    void Refresh()
    {
        refreshing = true;
        try
        {
        // A context change clears the typed prompt and resets the collapse and transcript toggles
        // once, then acknowledges the change so it is not handled again.
        if (model.ContextChanged)
        {
            prompt.Clear();
            collapseAnswer = showTranscript = false;
            model.ContextSeen();
        }
        FlowDirection = ui.Direction;
        var light = model.Options.Appearance == "light";
        Background = light ? Dashboard.Brush(0xe8e8e8) : Dashboard.Brush(0x1f2023);
        composer.Background = light ? Dashboard.Brush(0xf2f2f2) : Dashboard.Brush(0x4a4b4e);
        toolbar.Background = statusLine.Background = light ? Dashboard.Brush(0xdadada)
            : Dashboard.Brush(0x151618);
        history.Background = light ? Dashboard.Brush(0xc9c9cc) : Dashboard.Brush(0x26272a);
        if (markLight != light)
        {
            markLight = light;
            app.Content = Ui.Mark(22, light ? Dashboard.Brush(0x17191e) : Brushes.White);
        }
        statusDot.Fill = model.Phase == Listening.Live
            ? Ui.Color("Blue") : Ui.Color("Muted");
        prompt.Foreground = light ? Dashboard.Brush(0x18181a) : Ui.Color("Text");
        placeholder.Foreground = light ? Dashboard.Brush(0x55555f) : Ui.Color("Muted");
        rendered.Foreground = prompt.Foreground;
        transcript.Primary = prompt.Foreground;
        transcript.Secondary = placeholder.Foreground;
        status.Foreground = placeholder.Foreground;
        // The taskbar entry is forced off while privacy is requested, and the property is set only
        // when it actually changes.
        var taskbar = model.Options.ShowTaskbar && !model.PrivacyRequested;
        if (ShowInTaskbar != taskbar) ShowInTaskbar = taskbar;
        Opacity = Math.Clamp(model.Options.Opacity, 0.5, 1);
        // Compact mode shaves 12 off the toolbar, off the minimum height and off the computed
        // compact height.
        var shorter = model.Options.Compact ? 12 : 0;
        toolbar.MinHeight = 54 - shorter; MinHeight = 108 - shorter;
        placeholder.Text = ui.T(model.Phase == Listening.Live
            ? "Press Enter to answer the latest question" : "Ask about your interview…");
        AutomationProperties.SetName(prompt, ui.T("Question"));
        // Each tuple is (label, icon, trailing); session labels use a leading icon, and idle
        // labels use a trailing badge.
        history.Content = Pill(model.Phase != Listening.Idle
                ? (showTranscript ? ("View Chat", "message-chat-circle", false) : ("Transcript", "file-text", false))
                : (model.AnswerText.Length == 0 ? ("History", "arrow-down", true) : ("New Chat", "plus", true)), light);
        listen.Content = Ui.Icon(model.Phase == Listening.Paused
            ? "play" : "recording-01", 20, Ui.Color(model.Phase == Listening.Paused ? "Text" : "Muted"));
        pause.Content = Ui.Icon("pause", 20, Ui.Color("Text"));
        listen.ToolTip = ui.T(model.Phase == Listening.Live ? "Pause"
            : model.Phase == Listening.Paused ? "Resume" : "Start listening");
        AutomationProperties.SetName(listen, (string)listen.ToolTip!);
        // Live shows pause; every other phase shows listen, which shows play when paused.
        listen.Visibility = model.Phase == Listening.Live ? Visibility.Collapsed : Visibility.Visible;
        pause.Visibility = model.Phase == Listening.Live ? Visibility.Visible : Visibility.Collapsed;
        stop.Visibility = model.Phase == Listening.Idle ? Visibility.Collapsed : Visibility.Visible;
        eye.Content = Ui.Icon(model.PrivacyRequested ? "eye-off" : "eye", 18,
            Ui.Color(model.PrivacyRequested ? "Blue" : "Muted"));
        eye.ToolTip = model.PrivacyRequested
            ? "Capture exclusion requested. Coverage is unverified."
            : "Exclude from screen sharing";
        modes.ToolTip = ui.T(model.Modes.FirstOrDefault(x => x.ID == model.Options.ActiveMode)?.Name ?? "Modes");
        RefreshLiveStatus();
        answerLatest.Visibility = model.Phase is Listening.Live or Listening.Paused
            ? Visibility.Visible : Visibility.Collapsed;
        upgrade.Visibility = model.NeedsUpgrade ? Visibility.Visible : Visibility.Collapsed;
        status.Text = ui.T(model.Status);
        statusLine.Visibility = model.Status.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        // Thumbnails are rebuilt only when the ordered sequence of ContextIDs differs from the one
        // last drawn.
        if (!imageIDs.SequenceEqual(model.Images.Select(image => image.ContextID))) {
            imageIDs = model.Images.Select(image => image.ContextID).ToArray();
            images.Children.Clear();
            for (int index = 0; index < model.Images.Count; index++) {
                var image = model.Images[index];
                var cell = new Grid { Width = 92, Height = 64, Margin = new(0, 0, 8, 0) };
                // Thumbnail names are numbered from one for accessibility.
                var picture = ui.Button("Preview image " + (index + 1), () =>
                    desktop.Preview(image, null), iconOnly: false);
                picture.Content = new Image {
                    Source = Documents.Preview(image, 120), Stretch = System.Windows.Media.Stretch.UniformToFill,
                    Width = 84, Height = 58
                };
                picture.Padding = Ui.Gap(0);
                cell.Children.Add(picture);
                var remove = ui.Button("Remove image", () =>
                    model.RemoveImage(image.ContextID), "trash-01", iconOnly: true);
                remove.HorizontalAlignment = HorizontalAlignment.Right;
                remove.VerticalAlignment = VerticalAlignment.Top;
                remove.Padding = Ui.Gap(2);
                remove.MinHeight = 21;
                cell.Children.Add(remove);
                images.Children.Add(cell);
            }
        }
        // The strip and its bar appear only when something is attached.
        images.Visibility = attachmentsBar.Visibility = imageIDs.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        attachmentCount.Text = $"{imageIDs.Length}/20";
        var answer = model.AnswerText;
        if (answer != lastAnswer) { copied = false; lastAnswer = answer; }
        // Prior turns follow the collapse flag, and the current answer is given the streaming flag
        // so it can draw as in progress.
        RefreshTurns(); priorTurns.Visibility = collapseAnswer
            ? Visibility.Collapsed : Visibility.Visible; rendered.Set(answer, model.Answering);
        copyAnswer.Content = ui.T(copied ? "Copied"
            : model.Answering ? "Copy so far" : "Copy answer");
        copyAnswer.Visibility = answer.Length > 0 && !collapseAnswer
            ? Visibility.Visible : Visibility.Collapsed;
        var askLabel = model.Answering ? "Cancel answer" : "Ask";
        send.Content = Ui.Icon(model.Answering ? "stop-circle" : "corner-down-left", 19,
            Ui.Color("Text"));
        send.ToolTip = ui.T(askLabel);
        AutomationProperties.SetName(send, ui.T(askLabel));
        rendered.Visibility = !collapseAnswer && answer.Length != 0
            ? Visibility.Visible : Visibility.Collapsed;
        // The transcript is refilled only while it is shown; the placeholder text depends on
        // whether listening is paused.
        if (showTranscript) transcript.Show(model.Transcript, ui.T(model.Phase == Listening.Paused
            ? "Listening is paused. Resume to continue the conversation."
            : "Your conversation will appear here as you speak."));
        responsePane.Child = showTranscript ? transcript : responseScroll;
        continuationBar.Visibility = model.AnswerInterrupted
            ? Visibility.Visible : Visibility.Collapsed;
        // The pane stays visible while an answer streams or is interrupted, even before any text
        // has arrived.
        var showResponsePane = rendered.Visibility == Visibility.Visible || showTranscript ||
            model.Answering || model.AnswerInterrupted;
        responsePane.Visibility = showResponsePane ? Visibility.Visible : Visibility.Collapsed;
        // A status, image, or answer must enlarge the island up to its cap.
        // Collapsing returns to the same visible band; never leave dead 900pt.
        var desiredHeight = ReferenceEquals(Content, root) && !showResponsePane
            ? 112 - shorter + (statusLine.Visibility == Visibility.Visible ? 26 : 0) +
              (imageIDs.Length == 0 ? 0 : 82) + (model.NeedsUpgrade ? 40 : 0)
            : userHeight;
        // The 1-unit tolerance avoids re-setting Height over rounding differences.
        if (Math.Abs(Height - desiredHeight) > 1) Height = desiredHeight;
        } finally { refreshing = false; }
    }

    /// <summary>
    /// Builds the history button content, either as an icon then text or as text then a rounded
    /// badge; the badge tint follows the theme.
    /// </summary>
    FrameworkElement Pill((string Text, string Icon, bool Trailing) value, bool light)
    {
        var row = Ui.Row();
        var color = light ? Dashboard.Brush(0x17191e) : Ui.Color("Text");
        if (!value.Trailing)
        {
            var icon = Ui.Icon(value.Icon, 16, color); icon.Margin = new(0, 0, 7, 0);
            row.Children.Add(icon);
        }
        row.Children.Add(new TextBlock {
            Text = ui.T(value.Text), FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = color, VerticalAlignment = VerticalAlignment.Center
        });
        if (value.Trailing)
        {
            var image = Ui.Icon(value.Icon, 14, color);
            var trailingBadge = new Border {
                Width = 26, Height = 26, CornerRadius = new(8),
                Margin = new(9, 0, 0, 0),
                Background = new SolidColorBrush(light ? Color.FromArgb(31, 0, 0, 0)
                    : Color.FromArgb(31, 255, 255, 255)),
                Child = image
            };
            row.Children.Add(trailingBadge);
        }
        else row.Margin = new(0, 0, 7, 0);
        return row;
    }

    void RefreshTurns()
    {
        // Only the last 12 turns are drawn. When nothing is streaming or interrupted, the newest
        // turn is left out because the current answer view already shows it, so 5 idle turns draw
        // 4 prior turns.
        var turns = model.Turns.TakeLast(12).ToArray();
        // The live assistant command is shown as the active answer, even after it
        // has been persisted for context. Any other latest turn is genuinely prior.
        var prior = model.Answering || model.AnswerInterrupted
            ? turns : turns.Take(Math.Max(0, turns.Length - 1)).ToArray();
        // Comparison is by reference, so the list is rebuilt only when the model hands over
        // different turn objects.
        if (renderedTurns.SequenceEqual<object>(prior, ReferenceEqualityComparer.Instance)) return;
        renderedTurns = prior;
        priorTurns.Children.Clear();
        foreach (var turn in prior)
            if (turn.Role == "user")
            {
                var question = ui.Text(turn.Text, 13, false, false);
                question.Margin = Ui.Gap(8);
                question.HorizontalAlignment = HorizontalAlignment.Right;
                priorTurns.Children.Add(question);
            }
            else
            {
                // Earlier answers are capped at 240 high so old turns do not crowd out the current
                // one.
                var answer = new AnswerView { MaxHeight = 240 };
                answer.Set(turn.Text, false);
                priorTurns.Children.Add(answer);
                var images = Ui.Wrap();
                // Images tied to an assistant turn are shown under it, and a preview opens with
                // the turn's full image set.
                foreach (var image in model.ImagesFor(turn))
                {
                    var preview = ui.Button("Preview image", () =>
                        desktop.Preview(image, model.ImagesFor(turn)), iconOnly: false);
                    preview.Content = new Image {
                        Width = 90, Height = 62, Source = Documents.Preview(image, 120),
                        Stretch = System.Windows.Media.Stretch.UniformToFill
                    };
                    images.Children.Add(preview);
                }
                if (images.Children.Count > 0) priorTurns.Children.Add(images);
            }
    }

    /// <summary>
    /// Rejects None, the Shift, Ctrl and Alt keys and Key.System, and any key already used by
    /// another slot. It applies the key, re-registers everything, and on failure of this slot
    /// restores the old key, re-registers and throws. It saves only on success.
    /// </summary>
    public void SetShortcut(int index, Key key)
    {
        if (key == Key.None || key is >= Key.LeftShift and <= Key.RightAlt or Key.System)
            throw new UserError("Choose a letter, number, function key, or arrow.");
        if (hotkeys.Where((_, i) => i != index).Any(entry => entry.Key == key))
            throw new UserError("That key is already assigned.");
        var original = hotkeys[index];
        hotkeys[index] = original with { Key = key };
        if (Register(index) is { } message)
        {
            hotkeys[index] = original;
            Register();
            throw new UserError(message);
        }
        settings.Write("shortcuts", hotkeys);
        ShortcutChanged?.Invoke();
    }

    /// <summary>
    /// Uses the same checks as SetShortcut, so it throws if another slot currently holds the
    /// default key.
    /// </summary>
    public void ResetShortcut(int index) =>
        SetShortcut(index, Defaults[index].Key);

    /// <summary>
    /// Restores all defaults at once, bypassing the duplicate check, and removes the saved list.
    /// </summary>
    public void ResetShortcuts()
    {
        hotkeys.Clear();
        hotkeys.AddRange(Defaults);
        settings.Delete("shortcuts");
        Register();
        ShortcutChanged?.Invoke();
    }

    // Returns the failure of the shortcut at index changed, if that one could not be registered.
    string? Register(int changed = -1)
    {
        if (window == IntPtr.Zero) return null;
        failure = null;
        string? own = null;
        // All 14 IDs are freed first (10 base IDs plus 4 large arrow steps), so re-registration
        // never collides with the overlay's own earlier keys.
        for (int id = 1; id <= 14; id++) Native.UnregisterHotKey(window, id);
        for (int index = 0; index < hotkeys.Count; index++)
        {
            var key = (uint)KeyInterop.VirtualKeyFromKey(hotkeys[index].Key);
            // MOD_NOREPEAT with Ctrl+Shift or Ctrl+Alt; arrows also get a larger
            // Ctrl+Alt+Shift step.
            bool registered = Native.RegisterHotKey(window, index + 1,
                    index == 0 ? 0x4006u : 0x4003u, key) &&
                (index < 6 || Native.RegisterHotKey(window, index + 5, 0x4007u, key));
            if (!registered) failure = "Windows could not register " + hotkeys[index].Label + ". Choose another key.";
            if (!registered && index == changed) own = failure;
        }
        return own;
    }

    /// <summary>
    /// Window procedure hook: it saves size and placement at the end of a drag or resize, and turns
    /// hotkey messages into actions.
    /// </summary>
    IntPtr Message(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
        // WM_EXITSIZEMOVE
        if (message==0x0232)
        {
            // After the user drags or resizes, the window is re-fitted and its placement is saved;
            // the saved height is the expanded height, not a compact one.
            Native.Move(this,0,0,false);
            SavePosition();
            Safely(() => settings.Write("overlay-size",
                new PanelSize(ActualWidth, userHeight)));
        }
        // WM_HOTKEY
        if (message!=0x0312) return 0;
        // The action is posted to the dispatcher so the hook returns at once, and any exception
        // from the async work is reported.
        handled=true;
        Dispatcher.BeginInvoke(new Func<Task>(async()=>{try
        {
            // Converts the hotkey ID back to a zero-based index into hotkeys.
            var id=wparam.ToInt32()-1;
            // An active tutorial may consume the shortcut before its normal action.
            if (desktop.HandleTutorialShortcut(id)) return;
            if (id >= 6)
            {
                if (id > 13) return;
                if (IsVisible) {
                    // Indices 6 to 9 move by 24 and indices 10 to 13 move by 96; (id - 6) % 4 maps
                    // both ranges to left, right, up, down, so index 11 moves right by 96. Moves
                    // are ignored while hidden.
                    int step = id >= 10 ? 96 : 24;
                    switch ((id - 6) % 4) {
                        case 0: Native.Move(this, -step, 0, false); break;
                        case 1: Native.Move(this, step, 0, false); break;
                        case 2: Native.Move(this, 0, -step, false); break;
                        default: Native.Move(this, 0, step, false); break;
                    }
                    SavePosition();
                }
                return;
            }
            switch(id)
            {
                // Index 0 toggles visibility without taking focus, and index 1 shows the overlay
                // and focuses the prompt.
                case 0: if (IsVisible) Hide(); else Open(false); break;
                case 1: Open(true); break;
                // Answer now submits whatever is in the prompt, including nothing.
                case 2:
                    if (model.Accounts.Scope == null) break;
                    Open(false);
                    await Submit();
                    break;
                case 3:
                    // Pause or resume works only during an existing session; it never starts one.
                    if (model.Phase == Listening.Idle) break;
                    await ToggleListening(); break;
                case 4:await model.Stop();break;
                case 5:
                    if (model.Accounts.Scope == null) break;
                    await desktop.Screenshot(); break;
            }
        }
        catch(Exception error){model.Report(error);}}));
        return 0;
    }

    /// <summary>
    /// Always opens on the unfiltered list, and does nothing without an account.
    /// </summary>
    void ShowHistory()
    {
        if (model.Accounts.Scope == null) return;
        Safely(() => { visibleRecord = null; historyQuery = ""; BuildHistory(); });
    }

    /// <summary>
    /// Restores the main content and resets all history state before refreshing, which also
    /// recomputes the height for the main view.
    /// </summary>
    void CloseHistory()
    {
        Content = root;
        visibleRecord = null;
        historyQuery = "";
        visibleTranscript = false;
        Refresh();
    }

    /// <summary>
    /// Rebuilds the whole history panel from visibleRecord, visibleTranscript and historyQuery;
    /// every navigation changes that state and calls it again.
    /// </summary>
    void BuildHistory()
    {
        var panel = new DockPanel { Background = Dashboard.Brush(0x0b0b0d) };
        var header = new DockPanel { Background = Dashboard.Brush(0x151518), LastChildFill = true,
            Height = 58 };
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        // Back returns from detail to the list, and from the list to the overlay.
        var back = ui.Button("Back", () =>
            { if (visibleRecord == null) CloseHistory(); else { visibleRecord = null; BuildHistory(); } }, "arrow-left", iconOnly: true);
        back.Margin = Ui.Gap(9); header.Children.Add(back);
        var actions = Ui.Wrap();
        actions.Margin = new(12, 8, 12, 3);
        DockPanel.SetDock(actions, Dock.Bottom); panel.Children.Add(actions);
        actions.Children.Add(ui.Button("Open interview library", () => desktop.OpenPage("History"), "book-open-01"));
        var record = visibleRecord;
        if (record != null)
        {
            header.Children.Add(ui.Text(record.Title, 15, false, false));
            var detail = Ui.Column();
            detail.Margin = Ui.Gap(20);
            detail.Children.Add(ui.Heading(record.Title.Length==0 ? "Untitled session" : record.Title, 24, false));
            // Duration is clamped to between zero and one day before formatting, so 3725 seconds
            // shows as 01:02:05.
            detail.Children.Add(ui.Text((record.Created.ToLocalTime()).ToString("g") + "   ·   " + TimeSpan.FromSeconds(Math.Clamp(record.DurationSeconds,0,86400)).ToString(@"hh\:mm\:ss"), 12, true, false));
            detail.Children.Add(ui.Heading(visibleTranscript ? "TRANSCRIPT" : "SUMMARY", 13, true));
            if (visibleTranscript)
            {
                var segments = record.Final(3000);
                if (segments.Count == 0) detail.Children.Add(ui.Text("No transcript saved for this session.", 14, true, true));
                foreach (var item in segments)
                {
                    // Segments from the microphone track are labeled You; all others are labeled
                    // as meeting audio. Corrected text is preferred when present.
                    detail.Children.Add(ui.Text(item.Track == "microphone" ? "You" : "Meeting audio", 12, true, true));
                    detail.Children.Add(new TextBox { IsReadOnly = true, BorderThickness = Ui.Gap(0), Margin = Ui.Below(8),
                        Background = Brushes.Transparent, Text = item.CorrectedText ?? item.Text });
                }
            }
            else
            {
                var notes = record.Notes;
                if (notes != null)
                {
                    detail.Children.Add(ui.Text(notes.Summary, 14, false, false));
                    foreach (var item in notes.Points.Concat(notes.Actions)) detail.Children.Add(ui.Text("• " + item.Text, 13, false, false));
                    actions.Children.Add(ui.Button("Copy Summary", () => Clipboard.SetText(notes.Summary)));
                }
                else detail.Children.Add(ui.Text("No summary yet. Resume the session or add your notes below.", 14, true, true));
                // Notes are saved only when the button is pressed; the detail view is then rebuilt
                // to show them.
                var note = ui.Field(detail, "Session notes", record.UserNotes, 20000, 120);
                actions.Children.Add(ui.Button("Save notes", () =>
                    Safely(() => { model.SaveUserNotes(record, note.Text); BuildHistory(); })));
            }
            actions.Children.Add(ui.Button(visibleTranscript ? "Show Summary" : "Show Transcript",
                () => { visibleTranscript = !visibleTranscript; BuildHistory(); }));
            actions.Children.Add(ui.TaskButton("Resume session", async () =>
            {
                model.Open(record);
                CloseHistory();
                // The record is opened in the model, and listening resumes only for a session the
                // server created.
                if (record.ServerCreated) await model.StartOrResume(true);
            }, "play", primary: true));
            panel.Children.Add(Ui.Scroll(detail));
        }
        else
        {
            var entry = new TextBox { Text = historyQuery, Margin = Ui.Gap(8), ToolTip = ui.T("Search history…"), FontSize = 15 };
            AutomationProperties.SetName(entry, ui.T("Search history"));
            header.Children.Add(entry);
            var list = Ui.Column();
            list.Margin = Ui.Gap(14);
            // Sessions are loaded once per build; typing filters that array in memory.
            var records = model.History();
            // This local function shadows the class Refresh and redraws only the list.
            void Refresh()
            {
                historyQuery = entry.Text; list.Children.Clear();
                // Matches the trimmed query, ignoring case, against title, user notes, summary and
                // every segment's text, so "  budget " finds "Budget review". A query of spaces
                // only matches everything.
                var matches = records.Where(record => historyQuery.Length == 0 ||
                    (record.Title + " " + record.UserNotes + " " + record.Notes?.Summary + " " +
                     string.Join(' ', record.Segments.Select(segment => segment.CorrectedText ?? segment.Text))).Contains(historyQuery.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToArray();
                if (matches.Length == 0)
                {
                    var empty = ui.Text(records.Length == 0 ? "No saved sessions yet" : "No matching sessions", 15, true, true);
                    empty.HorizontalAlignment = HorizontalAlignment.Center;
                    empty.Margin = new(0, 50, 0, 0);
                    list.Children.Add(empty);
                }
                // Groups sessions by local calendar day, each under a date heading.
                foreach (var group in matches.GroupBy(item => item.Created.ToLocalTime().Date))
                {
                    list.Children.Add(ui.Heading(group.Key.ToString("ddd, MMM d, yyyy").ToUpperInvariant(), 11, false));
                    foreach (var item in group)
                    {
                        var row = ui.Button(item.Title.Length==0 ? "Untitled session" : item.Title, () =>
                        { visibleRecord = item; visibleTranscript = false; BuildHistory(); }, "file-06");
                        if (item.Interrupted) row.ToolTip = ui.T("Interrupted");
                        row.HorizontalAlignment = HorizontalAlignment.Stretch;
                        list.Children.Add(row);
                    }
                }
            }
            entry.TextChanged += (_,_) => Refresh();
            // Enter opens the first session button in the filtered list, if there is one.
            entry.KeyDown += (_, args) => { if (args.Key == Key.Enter) list.Children.OfType<Button>().FirstOrDefault()?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            Refresh(); panel.Children.Add(Ui.Scroll(list));
        }
        Content = panel;
        // History always gets at least 320 of height, even when the saved expanded height is
        // smaller.
        Height = Math.Max(320, userHeight);
    }

    /// <summary>
    /// The label appears in registration failure messages; Register uses the key.
    /// </summary>
    internal sealed record Shortcut(string Label, Key Key);
    /// <summary>
    /// Persisted as "overlay-size"; ExpandedHeight is the user's height, not the compact one.
    /// </summary>
    private sealed record PanelSize(double Width, double ExpandedHeight);
}
