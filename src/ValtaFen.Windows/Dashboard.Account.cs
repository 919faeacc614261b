/*
 * Builds the onboarding guide and the widgets it shares. There is a welcome screen that branches
 * on whether an account scope exists, an audio permission and sound-check screen, eight practice
 * tutorial steps and an upgrade screen. Each screen assembles an instructions panel and a stage
 * panel and hands both to GuideSplit, which lays them side by side with a language picker and a
 * progress counter. Moving between screens goes through SetLesson and Render, so a click that
 * changes demo state rebuilds the whole page. Async handlers compare a captured generation value
 * with the field and ignore results that arrive after a re-render, and steps that react to global
 * shortcuts install a tourShortcut handler that Render clears before every rebuild.
 */
using ValtaFen.Core;

namespace ValtaFen.Windows;

internal sealed partial class Dashboard
{
    /// <summary>
    /// Builds the first guide page. The left panel shows sign-in controls when no account scope
    /// exists, or a continue button with the saved email otherwise. The right stage holds a demo of
    /// the assistant answering, and the footer, passed to GuideSplit as its closing element, adds a
    /// tagline, feature chips and, only when signed out, a hidden gateway editor.
    /// </summary>
    private System.Windows.FrameworkElement Welcome()
    {
        var panel = Ui.Column();
        var logo = Ui.Row();
        logo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        logo.Margin = Ui.Below(20);
        logo.Children.Add(Ui.Mark(27));
        var name = ui.Text("ValtaFen", 26, translate: false);
        name.Margin = new(10, 0, 0, 0);
        name.FontWeight = System.Windows.FontWeights.SemiBold;
        logo.Children.Add(name);
        panel.Children.Add(logo);
        var heading = GuideTitle("Welcome to ValtaFen", 34);
        heading.TextWrapping = System.Windows.TextWrapping.NoWrap;
        heading.Margin = new(0);
        // The DownOnly Viewbox shrinks the unwrapped heading to fit a narrow column but never
        // enlarges it beyond its natural size, and MaxHeight caps it at 48.
        panel.Children.Add(new System.Windows.Controls.Viewbox { Child = heading, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly, MaxHeight = 48 });
        var subtitle = GuideCopy("Your real-time AI assistant", 18);
        subtitle.Foreground = White(0.6);
        subtitle.FontWeight = System.Windows.FontWeights.Medium;
        subtitle.Margin = new(0, 9, 0, 0);
        panel.Children.Add(subtitle);
        // LoginPending is read once per render, so the button label and the cancel link only
        // change when the page is rebuilt; both the sign-in task and the cancel link call Render
        // for that reason.
        if (model.Accounts.Scope is null)
        {
            bool waiting = model.Accounts.LoginPending;
            // GuideTask ignores clicks while its task runs and re-enables the button in finally,
            // so after BeginLogin returns, Render rebuilds the page and reapplies the pending
            // state.
            var button = GuideTask(waiting ? "Waiting for sign-in…" : "Sign in to continue", async () =>
            {
                await desktop.BeginLogin();
                Render();
            });
            button.IsEnabled = !waiting;
            button.Margin = new(0, 42, 0, 0);
            panel.Children.Add(button);
            if (waiting)
            {
                var explanation = GuideCopy("Complete sign-in in your browser. You’ll return here automatically.", 12);
                explanation.Margin = new(0, 12, 0, 0);
                panel.Children.Add(explanation);
                var cancel = GuideLink("Cancel", () =>
                {
                    model.Accounts.CancelLogin();
                    model.Say("Sign-in cancelled.");
                    Render();
                });
                cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                panel.Children.Add(cancel);
            }
        }
        else
        {
            var next = GuideAction("Continue with this account", () => SetLesson(1));
            next.Margin = new(0, 42, 0, 0);
            panel.Children.Add(next);
            // A non-empty email is shown untranslated, while the fallback sentence is shown with
            // translation on; the third argument repeats the same test negated to pick the
            // translate flag.
            var explanation = GuideCopy(model.Identity?.Email is { Length: > 0 } email ? email
                : "Your previously signed-in account is saved on this Mac.", 12, model.Identity?.Email is not { Length: > 0 });
            explanation.Margin = new(0, 12, 0, 0);
            panel.Children.Add(explanation);
            // Signing out first drops the current account before a new login begins; Render
            // afterwards shows whatever state the two awaited calls left behind.
            var addAccount = GuideTask("Sign in with another account", async () =>
            {
                await model.SignOut();
                await desktop.BeginLogin();
                Render();
            }, true);
            addAccount.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            panel.Children.Add(addAccount);
        }
        var footer = Ui.Column();
        var tagline = GuideCopy("Stay present in the conversation.\nLet ValtaFen help with the next words.", 12);
        tagline.Foreground = White(0.42);
        footer.Children.Add(tagline);
        var chips = Ui.Row();
        chips.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        chips.Margin = Ui.Below(6);
        // Each tuple supplies the label, font size and font family for one chip.
        foreach (var (text, size, font) in new[] { ("Windows", 14.0, "Segoe UI Variable Text, Segoe UI"),
            ("Live answers", 17.0, "Georgia"), ("Multilingual", 14.0, "Segoe UI Variable Display, Segoe UI") })
        {
            // The last argument turns translation off for the Windows chip only; the other two
            // chip labels are translated.
            var chip = ui.Text(text, size, false, text != "Windows");
            chip.Foreground = White(0.3);
            chip.FontWeight = System.Windows.FontWeights.Medium;
            chip.FontFamily = new(font);
            chip.Margin = new(10, 0, 10, 0);
            chips.Children.Add(chip);
        }
        footer.Children.Add(chips);
        // The gateway editor is offered only before sign-in; the profile page shows the origin
        // read-only and asks for sign-out before it is changed.
        if (model.Accounts.Scope == null)
        {
            var fields = Ui.Column();
            fields.Margin = new(0, 8, 0, 0);
            fields.Visibility = System.Windows.Visibility.Collapsed;
            // Save passes the field's raw text to SaveGatewayOrigin without trimming or checking
            // it here.
            var origin = ui.Field(fields, "Gateway origin", model.GatewayOrigin.AbsoluteUri, 256);
            fields.Children.Add(Button("Save gateway", () => model.SaveGatewayOrigin(origin.Text)));
            // The link only flips the collapsed field group; nothing is saved until the button
            // inside the group is clicked.
            var connection = GuideLink("Connection settings", () =>
            {
                fields.Visibility = fields.Visibility == System.Windows.Visibility.Collapsed
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            });
            connection.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            connection.FontSize = 11;
            footer.Children.Add(connection);
            footer.Children.Add(fields);
        }
        var stage = Ui.Column();
        // The answer card starts collapsed and is handed to DemoComposer, which places it between
        // the prompt row and the toolbar, so showing it makes the composer taller.
        var callAnswer = new System.Windows.Controls.Border
        {
            Padding = new(18), Visibility = System.Windows.Visibility.Collapsed,
            Background = new System.Windows.Media.LinearGradientBrush(Brush(0x191E21).Color, Brush(0x342D2B).Color, 35)
        };
        var answerText = ui.Text("ValtaFen is your real-time AI assistant. It brings your screen and conversation into context, listens when you choose, and helps you find the right words — so you can stay focused without breaking your flow.", 15, false, true);
        answerText.Foreground = White(0.79);
        answerText.LineHeight = 24;
        callAnswer.Child = answerText;
        // Clicking Ask or pressing Enter in the demo box only toggles the sample answer; nothing
        // is sent.
        var demoComposer = DemoComposer("Ask anything about your screen", () =>
        {
            callAnswer.Visibility = callAnswer.Visibility == System.Windows.Visibility.Collapsed
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }, answer: callAnswer);
        demoComposer.Margin = new(14, 0, 14, 16);
        stage.Children.Add(demoComposer);
        stage.Children.Add(CallScene());
        var scene = GuideTitle("Your real-time AI assistant,\nalways ready to help", 25);
        scene.Foreground = White(0.75);
        scene.Margin = new(0, 26, 0, 10);
        stage.Children.Add(scene);
        stage.Children.Add(Caption("Interactive preview · Example call · No recording"));
        // With client-area animation on, a timer alternates the answer card between hidden and
        // shown. Starting on Loaded and stopping on Unloaded keeps the timer from ticking for a
        // page that a later Render has replaced. With animation off, the card is simply shown and
        // stays visible.
        if (System.Windows.SystemParameters.ClientAreaAnimation)
        {
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                bool open = callAnswer.Visibility != System.Windows.Visibility.Visible;
                callAnswer.Visibility = open ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // open is true when the card was hidden before this tick, so the card stays
                // visible for 6 seconds and hidden for 3.
                timer.Interval = TimeSpan.FromSeconds(open ? 6 : 3);
            };
            stage.Loaded += (_, _) => timer.Start();
            stage.Unloaded += (_, _) => timer.Stop();
        }
        else callAnswer.Visibility = System.Windows.Visibility.Visible;
        // Number 0 makes GuideSplit leave out the progress counter.
        return GuideSplit(panel, stage, 0, footer);
    }

    /// <summary>
    /// Builds the permission screen. The two switches only hold the user's choices until the sound
    /// test writes them to options. Continue stays disabled until two things are true: a test has
    /// succeeded for the current switch values (setupChecked), and the consent box is ticked.
    /// </summary>
    private System.Windows.FrameworkElement AudioSetup()
    {
        var panel = Ui.Column();
        panel.Children.Add(GuideTitle("Let's get you set up", 35));
        var microphone = Switch("Allow ValtaFen to hear you", model.Options.Microphone);
        panel.Children.Add(PermissionCard("microphone-01", "Allow ValtaFen to hear you",
            "Your microphone brings your side of the conversation into context.", microphone,
            GuideLink("Microphone privacy settings", () => Desktop.OpenSound(true))));
        var computer = Switch("Allow computer audio", model.Options.ComputerAudio);
        panel.Children.Add(PermissionCard("monitor-01", "Allow computer audio",
            "Hear the other side of the call from your speakers or headset.", computer,
            GuideLink("Windows Sound settings", () => Desktop.OpenSound(false))));
        var consent = new System.Windows.Controls.CheckBox
        {
            Style = (System.Windows.Style)FindResource("Tick"), IsChecked = model.Options.AudioConsent,
            Margin = new(2, 8, 0, 0),
            Content = new System.Windows.Controls.TextBlock
            {
                Text = ui.T("I have permission to use these audio sources. Selected audio goes to cloud AI only during a real listening session."),
                TextWrapping = System.Windows.TextWrapping.Wrap, LineHeight = 17
            }
        };
        panel.Children.Add(consent);
        var stage = Ui.Column();
        var graphic = Ui.ImageResource("permission-padlock.png", 140);
        graphic.Margin = Ui.Below(24);
        stage.Children.Add(graphic);
        var heading = GuideTitle("A quick sound check", 26);
        stage.Children.Add(heading);
        stage.Children.Add(GuideCopy("Listening starts only when you choose."));
        var status = GuideCopy("", 13);
        stage.Children.Add(status);
        // This action is the only place on the screen that records AudioConsent as true;
        // FinishTutorial sends the user back to lesson 1 while it is false.
        var next = GuideAction("Continue", () =>
        {
            model.SetOptions(model.Options with { AudioConsent = true });
            SetLesson(2);
        }, "You can explore the guide before allowing access.");
        // Starts disabled whatever consent is stored, because setupChecked must first be set by a
        // successful test on this rendering.
        next.IsEnabled = false;
        // The test first saves the current switch values with AudioConsent forced to false, so a
        // failing or abandoned test never leaves consent recorded. The generation and both switch
        // states are captured before the await and compared after it. If the page was re-rendered
        // or a switch was flipped in the meantime, the result belongs to stale settings and is
        // dropped.
        var test = ui.TaskButton("Test selected audio", async () =>
        {
            var scope = model.Accounts.Require();
            int revision = generation;
            bool originalMicrophone = microphone.IsChecked == true;
            bool originalComputer = computer.IsChecked == true;
            setupChecked = false;
            next.IsEnabled = false;
            model.SetOptions(model.Options with { Microphone = originalMicrophone, ComputerAudio = originalComputer, AudioConsent = false });
            status.Text = ui.T("Checking microphone and computer audio…");
            try { await model.TestAudio(); }
            catch { status.Text = ui.T("Access needs attention. Try again or open System Settings."); throw; }
            // Verify receives the scope captured before the await, so the outcome is checked
            // against the account that started the test.
            model.Accounts.Verify(scope);
            if (revision != generation || originalMicrophone != (microphone.IsChecked == true)
                || originalComputer != (computer.IsChecked == true)) return;
            setupChecked = true;
            heading.Text = ui.T("All set!");
            status.Text = ui.T("Selected devices opened successfully.");
            next.IsEnabled = consent.IsChecked == true;
        }, "recording-01");
        test.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
        test.MinHeight = 40;
        test.Margin = new(0, 14, 0, 0);
        // Flipping either switch invalidates any earlier successful test and resets the heading
        // and status, so another test is needed before Continue can be enabled.
        foreach (var toggle in new[] { microphone, computer })
            toggle.Click += (_, _) =>
            {
                setupChecked = false;
                next.IsEnabled = false;
                status.Text = "";
                heading.Text = ui.T("A quick sound check");
            };
        // Ticking consent alone cannot enable Continue; a successful test on this rendering is
        // also required.
        consent.Click += (_, _) => next.IsEnabled = setupChecked && consent.IsChecked == true;
        panel.Children.Add(test);
        next.Margin = new(0, 22, 0, 0);
        panel.Children.Add(next);
        // The link jumps straight to lesson 2 without recording consent.
        panel.Children.Add(GuideNavigation(1, "Explore the guide first", () => SetLesson(2)));
        return GuideSplit(panel, stage, 1);
    }

    /// <summary>
    /// Builds tutorial lessons 2 to 9, or the upgrade screen for lesson 10. The lesson is clamped
    /// into range, so 12 becomes 9, and a shared Continue button moves to step + 1. Each case fills
    /// the title and copy through show, builds its stage and may install a tourShortcut handler,
    /// which receives global shortcut indices while the guide is visible.
    /// </summary>
    private System.Windows.FrameworkElement Tutorial()
    {
        if (lesson == 10) return UpgradeGuide();
        int step = Math.Clamp(lesson, 2, 9);
        var panel = Ui.Column();
        var stage = Ui.Column();
        var title = GuideTitle("", 34);
        var content = GuideCopy("", 14);
        panel.Children.Add(title);
        panel.Children.Add(content);
        // The target is computed from the clamped step, so an out-of-range lesson still advances
        // to the next real step.
        GuideButton next = GuideAction("Continue", () => SetLesson(step + 1));
        var detail = GuideCopy("", 12);
        detail.Margin = new(0, 10, 0, 0);
        // show writes the translated title and description, the raw chord text, the waiting hint
        // and the enabled state. It then repaints explicitly, because Waiting is a plain field and
        // changing it does not raise the IsEnabledChanged repaint.
        void show(string name, string description, string waiting = "Try the highlighted control to continue", string chord = "", bool ready = false)
        {
            title.Text = ui.T(name);
            content.Text = ui.T(description);
            detail.Text = chord;
            next.Waiting = waiting;
            next.IsEnabled = ready;
            next.Paint();
        }
        // Labels come from the overlay by shortcut index, the same indices the tourShortcut
        // handlers below compare against.
        string shortcut(int index) => desktop.Overlay.ShortcutLabel(index);
        switch (step)
        {
            case 2:
            {
                show("An answer.\nJust a Return away.", "Press Enter in the assistant to try an example answer. You can ask a question, or let your screen provide the context.", "Press Enter or Return on your keyboard", "");
                var screen = Ui.ImageResource("challenge.png", 550); screen.MaxHeight = 260;
                stage.Children.Add(screen);
                var result = new AnswerView { MaxHeight = 230, Visibility = System.Windows.Visibility.Collapsed };
                // view reveals the example answer in growing slices. It passes a length to
                // Wire.Bound that starts at 12 and grows by 40 every 16 ms, so a 1,000-character
                // answer takes 25 slices before the full text is set. When a Render moves
                // generation on, the loop stops and Continue is not enabled. With animation off
                // the loop never runs and the full text appears at once.
                async Task view()
                {
                    int revision = generation;
                    // The example code is read from the Assets folder beside the executable each
                    // time view runs.
                    string example = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "three-sum-solution.cpp"));
                    string text = ui.T("Sort the array, fix one number, then move two pointers toward each other. Skip repeated values to return each triplet only once.") + "\n\n**"
                        + ui.T("Why it works") + "**\n" + ui.T("After sorting, a negative sum needs a larger left value; a positive sum needs a smaller right value.")
                        + "\n\n```cpp\n" + example.Trim() + "\n```";
                    // Continue is disabled during the reveal and enabled only after the complete
                    // text has been set.
                    next.IsEnabled = false;
                    result.Visibility = System.Windows.Visibility.Visible;
                    for (int length = 12; length < text.Length && System.Windows.SystemParameters.ClientAreaAnimation; length += 40)
                    {
                        if (generation != revision) return;
                        result.Set(Wire.Bound(text, length)); await Task.Delay(16);
                    }
                    if (generation != revision) return;
                    result.Set(text); next.IsEnabled = true; detail.Text = ui.T("Viewed screen · Prepared example");
                }
                stage.Children.Add(DemoComposer("Ask anything…", () => _ = view()));
                stage.Children.Add(result);
                // Shortcut indices 1 and 2 both replay the example answer.
                tourShortcut = key => { if (key is 1 or 2) _ = view(); };
                break;
            }
            case 3:
            {
                show("Show and hide\nyour assistant", "Use your shortcut to show or hide ValtaFen at any time.", "Use the shortcut to continue", "");
                // On this step Enter in the demo composer also satisfies the step, not only the
                // shortcut.
                var composer = DemoComposer("Ask anything…", () => { next.IsEnabled = true; });
                stage.Children.Add(composer);
                // Visibility toggles between Visible and Hidden rather than Collapsed, so the
                // stage keeps its height while the composer is hidden.
                var toggle = Keycap(shortcut(0), () =>
                {
                    composer.Visibility = composer.Visibility == System.Windows.Visibility.Visible
                        ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                    next.IsEnabled = true;
                    detail.Text = ui.T("Perfect. The same shortcut shows and hides ValtaFen.");
                });
                panel.Children.Add(toggle);
                // A matching global shortcut raises the keycap's Click event, so keyboard and
                // mouse run the same handler.
                tourShortcut = key => { if (key == 0) toggle.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
                break;
            }
            case 4:
            {
                // The detail line shows the labels of shortcuts 6 and 7.
                show("Move ValtaFen\nanywhere", "Drag the top of the assistant, or use your movement shortcuts to keep everything in view.", "Use the shortcut to continue", $"{shortcut(6)} / {shortcut(7)}");
                // The canvas clips its children, so a dragged composer never paints outside the
                // fixed 360-pixel-high stage.
                var field = new System.Windows.Controls.Canvas { Height = 360, ClipToBounds = true };
                var composer = DemoComposer("Ask anything…", () => { next.IsEnabled = true; });
                composer.Width = 345;
                field.Children.Add(composer); System.Windows.Controls.Canvas.SetLeft(composer, 26); System.Windows.Controls.Canvas.SetTop(composer, 115);
                System.Windows.Point? drag = null;
                // move shifts the composer by a delta and clamps it inside the canvas. Left stays
                // between 0 and the canvas width minus the 345-pixel composer, never below 0 on a
                // narrow canvas, and top stays between 0 and 240 (360 minus 120). Any movement
                // counts as completing the step.
                void move(double x, double y)
                {
                    System.Windows.Controls.Canvas.SetLeft(composer, Math.Clamp(System.Windows.Controls.Canvas.GetLeft(composer) + x, 0, Math.Max(0, field.ActualWidth -
                        composer.Width)));
                    System.Windows.Controls.Canvas.SetTop(composer, Math.Clamp(System.Windows.Controls.Canvas.GetTop(composer) + y, 0, field.Height - 120));
                    next.IsEnabled = true;
                }
                // Capturing the mouse keeps MouseMove events coming when the pointer leaves the
                // composer. Each move applies the offset since the last stored point and then
                // stores the new one, so the motion is incremental rather than measured from the
                // press.
                composer.MouseLeftButtonDown += (_, e) => { drag = e.GetPosition(field); composer.CaptureMouse(); };
                composer.MouseLeftButtonUp += (_, _) => { drag = null; composer.ReleaseMouseCapture(); };
                composer.MouseMove += (_, e) =>
                {
                    if (drag is not { } start || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                    var current = e.GetPosition(field);
                    drag = current;
                    move(current.X - start.X, current.Y - start.Y);
                };
                var keys = Ui.Wrap();
                keys.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                keys.Children.Add(Keycap("←", () => move(-24, 0)));
                keys.Children.Add(Keycap("↑", () => move(0, -24)));
                keys.Children.Add(Keycap("↓", () => move(0, 24)));
                keys.Children.Add(Keycap("→", () => move(24, 0)));
                panel.Children.Add(keys);
                stage.Children.Add(field);
                // Global shortcuts 6 to 13 move the demo composer. Indices 10 and above use a
                // 96-pixel step and lower ones a 24-pixel step, and (key - 6) % 4 picks left,
                // right, up or down. For example, key 11 gives 5 % 4 = 1, a 96-pixel move right,
                // and key 8 gives 2, a 24-pixel move up.
                tourShortcut = key =>
                {
                    if (key is < 6 or > 13) return;
                    int distance = key >= 10 ? 96 : 24;
                    switch ((key - 6) % 4)
                    {
                        case 0: move(-distance, 0); break;
                        case 1: move(distance, 0); break;
                        case 2: move(0, -distance); break;
                        case 3: move(0, distance); break;
                    }
                };
                break;
            }
            case 5:
            case 6:
            case 7:
            {
                // Steps 5 to 7 share one layout driven by demoListening, demoPaused and
                // demoStopped. These fields survive re-renders, and each control updates them and
                // calls Render, so the title, controls and notes are rebuilt from the new state.
                var controls = Ui.Wrap();
                if (step == 5)
                {
                    // The step is ready only once demoListening is true; shortcut 3 has the same
                    // effect as the Start button.
                    show(demoListening ? "ValtaFen is now\nlistening in" : "ValtaFen can also\nlisten to you", "Click the audio icon to start a session. ValtaFen listens to your microphone and the person on the other side.", "Start a listening session to continue", "", demoListening);
                    controls.Children.Add(Button("Start listening", () =>
                    {
                        demoListening = true; demoPaused = false; demoStopped = false; Render();
                    }, "recording-01", true));
                    tourShortcut = key =>
                    {
                        if (key == 3) { demoListening = true; demoPaused = false; demoStopped = false; Render(); }
                    };
                }
                if (step == 6)
                {
                    // Until the session is stopped, the panel offers pause/resume and stop;
                    // shortcut 3 toggles pause and shortcut 4 stops. Once stopped, the controls
                    // disappear and the ready flag enables Continue.
                    show(demoStopped ? "ValtaFen just wrote\nyour notes for you" : "Now end the session\nto generate notes", "Click Stop to end the session. ValtaFen will summarize what was said on both sides.", "End the session to continue", "", demoStopped);
                    if (!demoStopped)
                    {
                        controls.Children.Add(Button(demoPaused ? "Resume" : "Pause", () => { demoPaused = !demoPaused; Render(); }, demoPaused ? "play" : "pause-square"));
                        controls.Children.Add(Button("Stop practice listening", () =>
                        {
                            demoListening = false; demoStopped = true; Render();
                        }, "stop-circle"));
                        tourShortcut = key =>
                        {
                            if (key == 3) { demoPaused = !demoPaused; Render(); }
                            if (key == 4) { demoListening = false; demoStopped = true; Render(); }
                        };
                    }
                }
                // The composer is added only when the step produced controls, which step 7 and a
                // stopped step 6 never do.
                if (controls.Children.Count > 0) panel.Children.Add(DemoComposer("Ask anything…", () => { }, controls));
                stage.Children.Add(CallScene());
                if (step == 7)
                    show("The conversation,\nbeautifully organized.", "Takeaways, decisions, and next steps in one place. Try Show transcript to revisit the example conversation.", "Try the highlighted control to continue", "", true);
                // Example notes appear on step 7, and on step 6 once the practice session has been
                // stopped.
                if (step == 7 || demoStopped) stage.Children.Add(ExampleNotes());
                stage.Children.Add(Caption("Practice session · No audio is captured or uploaded"));
                break;
            }
            case 8:
            {
                show(demoPrivate ? "Visible to you.\nPrivate when sharing." : "Now, make ValtaFen\nprivate when sharing", "Click the eye icon in the toolbar to request capture exclusion. Check the receiving view for your meeting setup.", "Click the eye to continue", "", demoPrivate);
                var controls = Ui.Wrap();
                // The button only flips demoPrivate for the demonstration; the last argument
                // highlights it while it is on.
                controls.Children.Add(Button("Exclude from screen sharing", () => { demoPrivate = !demoPrivate; Render(); }, demoPrivate ? "eye-off" : "eye", demoPrivate));
                stage.Children.Add(DemoComposer("Ask anything…", () => { }, controls));
                stage.Children.Add(CallScene());
                stage.Children.Add(Caption("Demonstration only · Incognito is not enabled"));
                break;
            }
            case 9:
            {
                // This show call leaves ready false, so Continue waits for the first attachment.
                show("Add your screen\nto the conversation", "Capture your current screen with this shortcut. Review the attachment, then press Enter for an answer.", "Use the shortcut to continue");
                var images = Ui.Wrap();
                int count = 0;
                // add counts attachments up to 20 and ignores calls after that. Only the first
                // four add a thumbnail while the counter keeps going, so the seventh call shows "7
                // / 20" beside four images.
                void add()
                {
                    if (count == 20) return;
                    count++;
                    if (count <= 4) images.Children.Add(Ui.ImageResource("challenge.png", 93));
                    detail.Text = $"{count} / 20";
                    next.IsEnabled = true;
                }
                panel.Children.Add(Keycap(shortcut(5), add));
                var controls = Ui.Wrap();
                controls.Children.Add(Button("Attach screenshot", add, "camera-01"));
                stage.Children.Add(DemoComposer("Ask anything…", add, controls));
                stage.Children.Add(images);
                stage.Children.Add(Caption("Practice only · No screenshot is taken or uploaded"));
                tourShortcut = key => { if (key == 5) add(); };
                break;
            }
        }
        // Continue, the detail line and the navigation are appended after the step's own controls,
        // so they always end the panel.
        panel.Children.Add(next);
        panel.Children.Add(detail);
        // Back goes to step - 1, so from step 2 it returns to the audio setup lesson.
        panel.Children.Add(GuideNavigation(step, "Skip guide", FinishTutorial));
        return GuideSplit(panel, stage, step);
    }

    /// <summary>
    /// Builds lesson 10 from the same billing content as the Billing page. The title and button
    /// text switch when the billing status is creator_access, and both buttons end the guide
    /// through FinishTutorial. Plan details stay empty until RefreshBilling fills the billing
    /// field, and SetLesson schedules that refresh for lesson 10.
    /// </summary>
    private System.Windows.FrameworkElement UpgradeGuide()
    {
        var panel = Ui.Column();
        panel.Children.Add(GuideTitle(billing?.Status == "creator_access" ?
            "Welcome to ValtaFen Pro" : "Unlock all features with ValtaFen Pro", 35));
        panel.Children.Add(GuideCopy("Live answers     ·     Interview notes     ·     Multilingual", 13));
        panel.Children.Add(BillingContent(true));
        var start = GuideAction(billing?.Status == "creator_access" ? "Continue" : "Start with free",
            FinishTutorial);
        start.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        start.MinWidth = 260;
        start.Margin = new(0, 18, 0, 0);
        panel.Children.Add(start);
        // Passing null for both the skip text and its action leaves only the Back link.
        panel.Children.Add(GuideNavigation(10, null, null));
        return Surface(panel, 755);
    }

    /// <summary>
    /// Shows sample notes for the demo call. demoTranscript switches between the summary and the
    /// transcript text, and it persists across the Render the button triggers.
    /// </summary>
    private System.Windows.FrameworkElement ExampleNotes()
    {
        var panel = Ui.Column();
        panel.Children.Add(ui.Heading("Coding interview · 3Sum", 18, true));
        panel.Children.Add(ui.Text("Today · Lina + Alex", 12, true, true));
        panel.Children.Add(ui.Heading(demoTranscript ? "TRANSCRIPT" : "SUMMARY", 13, true));
        panel.Children.Add(ui.Text(demoTranscript
            ? "Lina · How would you find all unique triplets that sum to zero?\n\nAlex · I would sort the input, then use two pointers for each fixed number."
            : "We discussed sorting the input and using two pointers to find each unique triplet.\n\n• Confirm how duplicate numbers should be handled.\n• Explain the O(n²) time complexity.", 13, false, true));
        panel.Children.Add(Button(demoTranscript ? "Hide transcript" : "Show transcript", () => { demoTranscript = !demoTranscript; Render(); }));
        return GuideCard(panel, new(16), 13);
    }

    /// <summary>
    /// Builds a two-tile demo call. Each tile layers a muted, looping video over a still image and
    /// adds a name label, and the scene height follows both its own width and the window height.
    /// </summary>
    private System.Windows.FrameworkElement CallScene()
    {
        // Left-to-right flow keeps the two tiles in the same order under a right-to-left app
        // language.
        var scene = new System.Windows.Controls.Grid { Height = 232, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        System.Windows.SizeChangedEventHandler resized = (_, _) =>
        {
            // Height is the smaller of 44% of the scene width and 32% of the window height,
            // clamped to 150..232. For example, a 400-pixel scene in a 680-pixel window gives
            // min(176, 217.6) = 176.
            scene.Height = Math.Max(150, Math.Min(232, Math.Min(scene.ActualWidth * .44, ActualHeight * .32)));
        };
        // Only width changes recompute, since the handler itself changes the height and would
        // otherwise keep firing.
        scene.SizeChanged += (_, e) => { if (e.WidthChanged) resized(null, null!); };
        // The window-level SizeChanged handler is attached on Loaded and removed on Unloaded, so a
        // scene dropped by a later Render stops receiving window resizes.
        scene.Loaded += (_, _) =>
        {
            SizeChanged += resized;
            resized(null, null!);
        };
        scene.Unloaded += (_, _) => SizeChanged -= resized;
        scene.ColumnDefinitions.Add(new());
        scene.ColumnDefinitions.Add(new() { Width = new(8) });
        scene.ColumnDefinitions.Add(new());
        var people = new[] { ("interviewer.png", "interviewer.mp4", "Lina"), ("candidate.jpg", "candidate.mp4", "Alex") };
        for (int index = 0; index < people.Length; index++)
        {
            var (image, videoName, name) = people[index];
            var portrait = Rounded(new System.Windows.Controls.Grid { Background = Brush(0x15191C) }, 14);
            // index * 2 puts the tiles in columns 0 and 2, leaving column 1 as the 8-pixel gap.
            System.Windows.Controls.Grid.SetColumn(portrait, index * 2);
            var picture = Ui.ImageResource(image, double.NaN);
            picture.Stretch = System.Windows.Media.Stretch.UniformToFill;
            portrait.Children.Add(picture);
            // The video starts invisible and ignores hit testing. It becomes visible only after
            // MediaOpened, and MediaFailed hides it again, so the still picture shows whenever the
            // video is unavailable.
            var video = new System.Windows.Controls.MediaElement
            {
                Stretch = System.Windows.Media.Stretch.UniformToFill, IsMuted = true,
                LoadedBehavior = System.Windows.Controls.MediaState.Manual, UnloadedBehavior = System.Windows.Controls.MediaState.Close,
                Opacity = 0, IsHitTestVisible = false
            };
            video.Loaded += (_, _) =>
            {
                // Playback starts only when client-area animation is on; otherwise Source is never
                // set and the still image remains.
                if (!System.Windows.SystemParameters.ClientAreaAnimation) return;
                video.Source = new(Path.Combine(AppContext.BaseDirectory, "Assets", videoName));
                video.Play();
            };
            video.MediaOpened += (_, _) => video.Opacity = 1;
            video.MediaEnded += (_, _) =>
            {
                // Resetting to one millisecond and playing again loops the clip after it ends.
                video.Position = TimeSpan.FromMilliseconds(1); video.Play();
            };
            video.MediaFailed += (_, _) => video.Opacity = 0;
            portrait.Children.Add(video);
            var label = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 0, 0, 0)),
                CornerRadius = new(7), Padding = new(8, 3, 8, 4), Margin = new(10), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Child = ui.Text(name, 12, false, false)
            };
            portrait.Children.Add(label);
            scene.Children.Add(portrait);
        }
        scene.Margin = Ui.Below(14);
        return scene;
    }

    /// <summary>
    /// Builds an inert copy of the assistant bar: a prompt row with a placeholder and send button,
    /// an optional answer element, and a toolbar. Clicking send or pressing Enter in the text box
    /// calls action. The toolbar shows the supplied controls, or three static icons when none are
    /// given.
    /// </summary>
    private System.Windows.FrameworkElement DemoComposer(string hint, System.Action action,
        System.Windows.Controls.Panel? controls = null, System.Windows.FrameworkElement? answer = null)
    {
        var composer = Ui.Column();
        var prompt = new System.Windows.Controls.DockPanel { Background = Brush(0x242729), MinHeight = 61 };
        var send = ui.Button("Ask", action, "corner-down-left", iconOnly: true);
        send.Width = send.Height = 34; send.Background = White(0.12); send.Margin = new(8, 0, 14, 0);
        System.Windows.Controls.DockPanel.SetDock(send, System.Windows.Controls.Dock.Right);
        prompt.Children.Add(send);
        var entryArea = new System.Windows.Controls.Grid { Margin = new(16, 0, 0, 0) };
        var placeholder = ui.Text(hint, 15, false, true);
        placeholder.Foreground = White(0.47);
        placeholder.IsHitTestVisible = false;
        placeholder.TextWrapping = System.Windows.TextWrapping.NoWrap;
        placeholder.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
        var entry = new System.Windows.Controls.TextBox
        {
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
            FontSize = 15, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.NoWrap, MinHeight = 0
        };
        System.Windows.Automation.AutomationProperties.SetName(entry, ui.T(hint));
        // The placeholder shares a grid cell with the transparent TextBox and hides as soon as the
        // text is non-empty. It ignores hit testing, so clicks reach the box underneath.
        entry.TextChanged += (_, _) => placeholder.Visibility = entry.Text.Length == 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        entry.KeyDown += (_, e) =>
        {
            // Every Return press calls action, even with empty text; marking it handled keeps the
            // TextBox from processing the key.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                action();
                e.Handled = true;
            }
        };
        entryArea.Children.Add(placeholder);
        entryArea.Children.Add(entry);
        prompt.Children.Add(entryArea);
        composer.Children.Add(prompt);
        if (answer != null) composer.Children.Add(answer);
        // LastChildFill is off so the right-docked history element stays at the edge instead of
        // stretching.
        var tools = new System.Windows.Controls.DockPanel { Background = Brush(0x13171A), MinHeight = 49, LastChildFill = false };
        var mark = Ui.Mark(22); mark.Margin = new(17, 0, 12, 0);
        tools.Children.Add(mark);
        if (controls == null)
            foreach (var (icon, size) in new[] { ("image-01", 18), ("eye", 18), ("grid-01", 18) })
            {
                var glyph = Ui.Icon(icon, size, White(0.68));
                glyph.Margin = new(7, 0, 7, 0);
                tools.Children.Add(glyph);
            }
        else
        {
            controls.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            controls.Margin = new(0, 6, 0, 0);
            tools.Children.Add(controls);
        }
        var history = Ui.Row();
        history.Margin = new(12, 0, 17, 0);
        var historyText = ui.Text("History", 12, false, true);
        historyText.FontWeight = System.Windows.FontWeights.SemiBold;
        historyText.Foreground = White(0.68);
        history.Children.Add(historyText);
        var arrow = new System.Windows.Controls.Border
        {
            Width = 25, Height = 25, CornerRadius = new(8), Background = White(0.12), Margin = new(8, 0, 0, 0),
            Child = Ui.Icon("arrow-down", 13, White(0.75))
        };
        history.Children.Add(arrow);
        System.Windows.Controls.DockPanel.SetDock(history, System.Windows.Controls.Dock.Right);
        tools.Children.Add(history);
        composer.Children.Add(tools);
        return new System.Windows.Controls.Border
        {
            Child = Rounded(composer, 20), CornerRadius = new(21), BorderBrush = White(0.11),
            BorderThickness = new(1.2), Margin = Ui.Below(14),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = .35 }
        };
    }

    /// <summary>
    /// Lays out every guide page as two star columns in a 40:60 ratio, with the left one at least
    /// 330 pixels. In the left DockPanel, the header (language picker and counter) docks at the
    /// bottom, the optional closing element docks above it, and the scrolled instructions fill the
    /// rest. The right side stacks the backdrop, the scrolled stage and a one-pixel divider.
    /// </summary>
    private System.Windows.FrameworkElement GuideSplit(System.Windows.Controls.StackPanel instructions,
        System.Windows.Controls.StackPanel stage, int number, System.Windows.FrameworkElement? closing = null)
    {
        var grid = new System.Windows.Controls.Grid { Background = GuideBase };
        grid.ColumnDefinitions.Add(new() { Width = new(40, System.Windows.GridUnitType.Star), MinWidth = 330 });
        grid.ColumnDefinitions.Add(new() { Width = new(60, System.Windows.GridUnitType.Star) });
        var left = new System.Windows.Controls.DockPanel { Background = new System.Windows.Media.RadialGradientBrush(Brush(0x0D1011).Color, Brush(0x060809).Color) { RadiusX = .8, RadiusY = .7 } };
        var header = new System.Windows.Controls.DockPanel { Margin = new(30, 4, 30, 22), LastChildFill = false };
        var languageRow = Ui.Row();
        ChooseLanguage(languageRow, true);
        header.Children.Add(languageRow);
        // The counter shows number + 1 over 11 with two digits, so lesson 1 reads "02 / 11" and
        // lesson 10 reads "11 / 11".
        if (number > 0)
        {
            var progress = new System.Windows.Controls.TextBlock { Text = $"{number + 1:00} / 11", FontSize = 10, FontFamily = new("Cascadia Mono, Consolas"), Foreground = White(0.35), VerticalAlignment = System.Windows.VerticalAlignment.Center, FlowDirection = System.Windows.FlowDirection.LeftToRight };
            System.Windows.Controls.DockPanel.SetDock(progress, System.Windows.Controls.Dock.Right);
            header.Children.Add(progress);
        }
        // DockPanel docks children in the order they are added, so adding the header before the
        // closing element keeps the header lowest.
        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Bottom);
        left.Children.Add(header);
        if (closing is not null)
        {
            closing.Margin = new(30, 10, 30, 14);
            System.Windows.Controls.DockPanel.SetDock(closing, System.Windows.Controls.Dock.Bottom);
            left.Children.Add(closing);
        }
        instructions.Margin = new(32, 28, 32, 16);
        instructions.MaxWidth = 440;
        instructions.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        left.Children.Add(Ui.Scroll(instructions));
        grid.Children.Add(left);
        stage.Margin = new(32, 28, 32, 28); stage.MaxWidth = 760; stage.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var right = new System.Windows.Controls.Grid();
        right.Children.Add(Backdrop());
        right.Children.Add(Ui.Scroll(stage));
        right.Children.Add(new System.Windows.Controls.Border { BorderThickness = new(1, 0, 0, 0), BorderBrush = White(0.09), IsHitTestVisible = false });
        System.Windows.Controls.Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Paints a radial gradient and a 30-pixel grid of thin lines that a radial opacity mask fades
    /// out away from the centre. The whole backdrop ignores hit testing, so it never blocks the
    /// stage above it.
    /// </summary>
    private static System.Windows.FrameworkElement Backdrop()
    {
        var grid = new System.Windows.Controls.Grid { IsHitTestVisible = false };
        grid.Children.Add(new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.RadialGradientBrush(Brush(0x182024).Color, Brush(0x070A0B).Color)
            { Center = new(.5, .43), GradientOrigin = new(.5, .43), RadiusX = .75, RadiusY = .75 }
        });
        var lines = new System.Windows.Media.GeometryGroup();
        lines.Children.Add(new System.Windows.Media.LineGeometry(new(0, 0), new(0, 30)));
        lines.Children.Add(new System.Windows.Media.LineGeometry(new(0, 0), new(30, 0)));
        // An absolute 30 × 30 viewport and viewbox with tiling repeat the two line segments every
        // 30 pixels, whatever the element's size.
        var brush = new System.Windows.Media.DrawingBrush(new System.Windows.Media.GeometryDrawing(null,
            new(White(0.05), .8), lines)) { TileMode = System.Windows.Media.TileMode.Tile, Stretch =
            System.Windows.Media.Stretch.None, Viewport = new(0, 0, 30, 30), ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewbox = new(0, 0, 30, 30), ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute };
        grid.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Fill = brush,
            OpacityMask = new System.Windows.Media.RadialGradientBrush(
                System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent)
            { Center = new(.5, .4), GradientOrigin = new(.5, .4), RadiusX = .6, RadiusY = .6 }
        });
        return grid;
    }

    /// <summary>
    /// Back appears for any step above 0 and goes to step - 1 through SetLesson; the right-docked
    /// skip link appears only when both its text and its action are given.
    /// </summary>
    private System.Windows.FrameworkElement GuideNavigation(int step, string? skip, Action? action)
    {
        var panel = new System.Windows.Controls.DockPanel { Margin = new(0, 16, 0, 0), LastChildFill = false };
        if (step > 0)
            panel.Children.Add(GuideLink("Back", () => SetLesson(step - 1), "arrow-left"));
        if (skip != null && action != null)
        {
            var button = GuideLink(skip, action);
            System.Windows.Controls.DockPanel.SetDock(button, System.Windows.Controls.Dock.Right);
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>
    /// Titles use a line height 1.15 times the font size, for example 39.1 for size 34, and a
    /// horizontal gradient from opaque white to partly transparent white.
    /// </summary>
    private System.Windows.Controls.TextBlock GuideTitle(string text, int size)
    {
        var title = ui.Heading(text, size, true);
        title.TextAlignment = System.Windows.TextAlignment.Center;
        title.LineHeight = size * 1.15;
        title.Foreground = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Colors.White, System.Windows.Media.Color.FromArgb(178, 255, 255, 255), 0);
        title.Margin = Ui.Below(20);
        return title;
    }

    /// <summary>
    /// Line height is the size plus 7, for example 21 for the default 14. translate is passed
    /// through, so callers can show raw text such as an email address.
    /// </summary>
    private System.Windows.Controls.TextBlock GuideCopy(string text, int size = 14, bool translate = true)
    {
        var copy = ui.Text(text, size, false, translate);
        copy.Foreground = White(0.55);
        copy.TextAlignment = System.Windows.TextAlignment.Center;
        copy.LineHeight = size + 7;
        copy.Margin = Ui.Below(16);
        return copy;
    }

    private System.Windows.Controls.TextBlock Caption(string text)
    {
        var caption = ui.Text(text, 10, translate: true);
        caption.Foreground = White(0.38);
        caption.TextAlignment = System.Windows.TextAlignment.Center;
        caption.Margin = new(0, 4, 0, 0);
        return caption;
    }

    /// <summary>
    /// Left-to-right flow keeps arrow glyphs and shortcut labels from being mirrored in
    /// right-to-left languages. Exceptions from the action are reported to the model instead of
    /// escaping the click.
    /// </summary>
    private System.Windows.Controls.Button Keycap(string text, Action action)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = text, FontSize = 18, FontWeight = System.Windows.FontWeights.Medium,
            MinHeight = 40, MinWidth = 44, Padding = new(15, 4, 15, 4),
            Background = White(0.12), BorderBrush = White(0.08), BorderThickness = new(1),
            Foreground = System.Windows.Media.Brushes.White, Margin = new(0, 0, 8, 14),
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { model.Report(exception); }
        };
        return button;
    }

    /// <summary>
    /// The content is drawn by Paint from Label and Waiting, and ui.T is passed as Translate so the
    /// text is translated each time Paint runs. Exceptions from action go to model.Report.
    /// </summary>
    private GuideButton GuideAction(string label, Action action, string? waiting = null)
    {
        var button = new GuideButton { Label = label, Waiting = waiting, Translate = ui.T,
            Style = (System.Windows.Style)FindResource("Guide"), Margin = new(0, 30, 0, 0) };
        button.Paint();
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { model.Report(exception); }
        };
        return button;
    }

    /// <summary>
    /// Reuses a link or guide button with an empty action and adds an async click handler. The
    /// running flag and IsEnabled = false block a second click until the task finishes. Exceptions
    /// are reported, and finally re-enables the button whether the task succeeded or failed.
    /// </summary>
    private System.Windows.Controls.Button GuideTask(string label, Func<Task> action, bool link = false, string? icon = null)
    {
        var button = link ? GuideLink(label, () => { }, icon) : GuideAction(label, () => { });
        bool running = false;
        button.Click += async (_, _) =>
        {
            if (running) return;
            running = true; button.IsEnabled = false;
            try { await action(); }
            catch (Exception exception) { model.Report(exception); }
            finally { running = false; button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Content is a DockPanel holding an optional 13-pixel icon before a wrapping label; the
    /// accessible name is the translated label.
    /// </summary>
    private System.Windows.Controls.Button GuideLink(string label, Action action, string? icon = null)
    {
        var content = new System.Windows.Controls.DockPanel();
        if (icon != null)
        {
            var marker = Ui.Icon(icon, 13, White(0.5));
            marker.Margin = new(0, 0, 6, 0);
            content.Children.Add(marker);
        }
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = ui.T(label), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap });
        var button = new System.Windows.Controls.Button { Style = (System.Windows.Style)FindResource("Link"), Content = content };
        System.Windows.Automation.AutomationProperties.SetName(button, ui.T(label));
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { model.Report(exception); }
        };
        return button;
    }

    /// <summary>
    /// Only creates the checkbox and its accessible name; callers place it in a card and read
    /// IsChecked later.
    /// </summary>
    private System.Windows.Controls.CheckBox Switch(string label, bool value)
    {
        var toggle = new System.Windows.Controls.CheckBox { IsChecked = value, Margin = new(0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
        System.Windows.Automation.AutomationProperties.SetName(toggle, ui.T(label));
        return toggle;
    }

    /// <summary>
    /// Builds a three-column card: an auto-sized icon, a stretching text column with an optional
    /// extra element, and the toggle on the right. The toggle passed in becomes a child of this
    /// grid, so a WPF element can sit in only one card.
    /// </summary>
    private System.Windows.FrameworkElement PermissionCard(string icon, string title, string detail,
        System.Windows.Controls.CheckBox toggle, System.Windows.FrameworkElement? extra = null)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        var symbol = Ui.Icon(icon, 22, White(0.73));
        symbol.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        symbol.Margin = new(0, 2, 14, 0);
        grid.Children.Add(symbol);
        var copy = Ui.Column();
        var heading = ui.Text(title, 15, false, true);
        heading.FontWeight = System.Windows.FontWeights.Medium;
        copy.Children.Add(heading);
        var description = ui.Text(detail, 13, false, true);
        description.Foreground = White(0.45);
        description.LineHeight = 19;
        description.Margin = new(0, 6, 0, 0);
        copy.Children.Add(description);
        if (extra != null)
        {
            extra.Margin = new(-4, 6, 0, 0);
            extra.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            copy.Children.Add(extra);
        }
        System.Windows.Controls.Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        System.Windows.Controls.Grid.SetColumn(toggle, 2);
        toggle.Margin = new(10, 2, 0, 0);
        grid.Children.Add(toggle);
        return new System.Windows.Controls.Border
        {
            Child = grid, Padding = new(16), Margin = Ui.Below(10), CornerRadius = new(14),
            Background = White(0.035), BorderBrush = White(0.08), BorderThickness = new(1)
        };
    }

    /// <summary>
    /// Scales alpha from 0..1 to a byte and rounds it, so 0.6 gives 153 and 0.5 gives 128. A new
    /// brush is created on every call.
    /// </summary>
    internal static System.Windows.Media.SolidColorBrush White(double alpha)
    {
        return new(System.Windows.Media.Color.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255));
    }

    /// <summary>
    /// Clips the element to a rounded rectangle of its current size. The clip is rebuilt on every
    /// SizeChanged, so it has no effect before the first layout pass.
    /// </summary>
    internal static T Rounded<T>(T element, double radius) where T : System.Windows.FrameworkElement
    {
        element.SizeChanged += (_, e) => element.Clip = new System.Windows.Media.RectangleGeometry(
            new(e.NewSize), radius, radius);
        return element;
    }

    private static System.Windows.Controls.Border GuideCard(System.Windows.UIElement child, System.Windows.Thickness padding, int radius)
    {
        return new()
        {
            Child = child, Padding = padding, CornerRadius = new(radius), Background = Brush(0x191C20),
            BorderBrush = GuideBorder, BorderThickness = new(1)
        };
    }

    /// <summary>
    /// Names and icons of the dashboard tabs; Render shows the tab bar only when the current page
    /// name is one of these names.
    /// </summary>
    private static readonly (string Name, string Icon)[] Tabs =
    {
        ("General", "settings-01"), ("Modes", "sliders-04"), ("Keybinds", "keyboard-01"),
        ("Profile", "user-circle"), ("Billing", "credit-card-01"), ("About", "info-circle")
    };
    private static readonly System.Windows.Media.SolidColorBrush GuideBase = Brush(0x080B0C);
    private static readonly System.Windows.Media.Brush GuideBorder = Brush(0x33383C);

    /// <summary>
    /// A button whose content Paint rebuilds from plain fields. When disabled with a Waiting hint,
    /// it shows the hint smaller and dimmer; otherwise it shows Label, with a chevron only while
    /// enabled.
    /// </summary>
    internal sealed class GuideButton : System.Windows.Controls.Button
    {
        public string Label = "";
        public string? Waiting;
        public Func<string, string> Translate = text => text;

        public GuideButton()
        {
            // Repaints on every change to IsEnabled, so the label and hint switch without callers
            // calling Paint.
            IsEnabledChanged += (_, _) => Paint();
        }

        public void Paint()
        {
            var content = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            // enabled means "show the label": it is true when the button is enabled or has no
            // hint. A disabled button without a hint still shows its label, but dimmed and without
            // the chevron, because the colour and the chevron test IsEnabled directly.
            bool enabled = IsEnabled || Waiting == null;
            var text = new System.Windows.Controls.TextBlock
            {
                Text = Translate(enabled ? Label : Waiting!),
                FontSize = enabled ? 14 : 12.5,
                FontWeight = enabled ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Medium,
                Foreground = IsEnabled ? System.Windows.Media.Brushes.White : White(.32),
                TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            content.Children.Add(text);
            if (IsEnabled)
            {
                var arrow = Ui.Icon("chevron-right", 14, System.Windows.Media.Brushes.White);
                arrow.Margin = new(10, 0, 0, 0);
                content.Children.Add(arrow);
            }
            Content = content;
            System.Windows.Automation.AutomationProperties.SetName(this, Translate(Label));
            // Help text carries the hint only while the hint is shown in place of the label.
            System.Windows.Automation.AutomationProperties.SetHelpText(this, enabled ? "" : Translate(Waiting!));
        }
    }
}
