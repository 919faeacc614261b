/*
 * Builds the settings pages: the screen source picker, and the General page with version, privacy,
 * launch at login, plan access, languages, audio test, assistant options and account actions.
 * Sections are stacked into one body, most rows come from Setting, and option changes go through
 * ApplyOption so a failure is reported rather than thrown. Controls that mirror system state read
 * that state back after each click. The microphone test runs as a cancellable task tied to the
 * account scope and the micTest field, which other code cancels when the page is left.
 */
namespace ValtaFen.Windows;

internal sealed partial class Dashboard
{
    /// <summary>
    /// Shows the current screen source, actions to choose or reset it and to attach a screenshot,
    /// and, when any capturable applications exist, a list to pick one from.
    /// </summary>
    private System.Windows.FrameworkElement Sources()
    {
        var panel = Ui.Column();
        panel.Children.Add(ui.Heading("Screen sources", 28, true));
        Explain(panel, "Choose a window or display to capture on request. Review the attachment before sending it.");
        panel.Children.Add(ui.Text(desktop.ScreenSourceName ?? ui.T("Current display"), 14, translate: false));
        var wrap = Ui.Wrap();
        wrap.Margin = new(0, 14, 0, 8);
        wrap.Children.Add(ui.TaskButton("Choose window or display", async () =>
        {
            await desktop.ChooseScreenSource();
            // Re-rendering only while Sources is still shown avoids replacing a page the user
            // moved to while the picker was open.
            if (page == "Sources") Render();
        }, "monitor-01", true));
        wrap.Children.Add(Button("Use current display", () => { desktop.ResetScreenSource(); Render(); }));
        wrap.Children.Add(ui.TaskButton("Attach screenshot", desktop.ScreenshotFromSelection, "camera-01"));
        panel.Children.Add(wrap);
        var applications = ApplicationCapture.Applications();
        if (applications.Length != 0)
        {
            panel.Children.Add(ui.Heading("Applications", 17, true));
            // The list starts with no selection (-1), so the use button stays disabled until an
            // item is chosen; the selected index maps straight into applications.
            var selection = Ui.Choice(panel, "Applications", applications.Select(source => source.Name), -1);
            var use = Button("Use selected application", () =>
            {
                if (selection.SelectedIndex < 0) return;
                desktop.SelectApplication(applications[selection.SelectedIndex]);
                Render();
            }, "grid-01");
            use.IsEnabled = false;
            selection.SelectionChanged += (_, _) => use.IsEnabled = selection.SelectedIndex >= 0;
            panel.Children.Add(use);
            // Refresh applications only re-renders, and the rebuild queries the application list
            // again.
            panel.Children.Add(Button("Refresh applications", Render));
        }
        panel.Children.Add(Button("Back", () => Navigate("General"), "arrow-left"));
        return Surface(panel, 760);
    }

    private System.Windows.FrameworkElement General()
    {
        var body = Ui.Column();
        // Section appends a heading, and an explanation when detail is non-empty, to the body and
        // returns the panel for callers to add rows; sections appear in the order they are
        // created.
        System.Windows.Controls.StackPanel Section(string title, string detail)
        {
            var section = Ui.Column();
            section.Margin = Ui.Below(34);
            var heading = ui.Heading(title, 16, true);
            heading.Margin = Ui.Below(4);
            section.Children.Add(heading);
            if (detail.Length != 0) Explain(section, detail);
            body.Children.Add(section);
            return section;
        }
        var version = Section("App version", "Your installed ValtaFen desktop release");
        version.Children.Add(Setting("info-circle", "ValtaFen Version",
            "You are currently using ValtaFen " + Desktop.Version,
            ui.Text("Installed", 12, true, true)));
        var general = Section("General", "Customize how ValtaFen works for you");
        var privacy = new System.Windows.Controls.CheckBox { IsChecked = model.PrivacyRequested, ToolTip = ui.T("Screen-sharing exclusion") };
        // After applying, the checkbox is reset from model.PrivacyRequested, so it shows the state
        // the model holds rather than just the click.
        privacy.Click += (_, _) =>
        {
            desktop.ApplyPrivacy(privacy.IsChecked == true);
            privacy.IsChecked = model.PrivacyRequested;
        };
        general.Children.Add(Setting("eye", "Screen-sharing exclusion",
            model.PrivacyRequested ? "Requested for supported captures. Verify with your meeting participant."
            : "Off · ValtaFen can appear in screen sharing.", privacy));
        // The toggle is disabled when LaunchAtLogin reports the app is not installed, and after
        // each change it reads LaunchAtLogin.IsEnabled back for the same reason as the privacy
        // toggle.
        var startupToggle = new System.Windows.Controls.CheckBox { IsChecked = LaunchAtLogin.IsEnabled, ToolTip = ui.T("Launch ValtaFen at login"), IsEnabled = LaunchAtLogin.IsInstalled };
        startupToggle.Click += (_, _) => ApplyOption(() =>
        {
            LaunchAtLogin.Set(startupToggle.IsChecked == true);
            startupToggle.IsChecked = LaunchAtLogin.IsEnabled;
        });
        general.Children.Add(Setting("play", "Launch ValtaFen at login",
            "Open ValtaFen automatically when you log in.",
            startupToggle));
        var meetings = Section("Meetings", "Your ValtaFen plan and meeting access");
        var access = Ui.Column();
        if (model.Usage is { } usage)
        {
            access.Children.Add(ui.Heading(usage.Plan switch
            {
                "pro" => "Pro plan",
                "privacy" => "Pro + Screen-sharing privacy",
                _ => "Free plan"
            }, 15, true));
            // On the free plan, a remaining count above zero shows the free meeting as available;
            // zero or a missing count shows it as used.
            Explain(access, usage.Plan == "free"
                ? (usage.FreeMeetingsRemaining is > 0
                    ? "You have one free meeting." : "Your free meeting has been used. Upgrade to continue.")
                : "Your subscription is active.");
        }
        else Explain(access, "Refresh to check your free meeting availability.");
        var actions = Ui.Wrap();
        // A missing usage or a free plan gives the upgrade label; both labels open the Billing
        // page.
        actions.Children.Add(Button(model.Usage?.Plan is null or "free" ? "Upgrade to continue" : "Manage subscription", () => Navigate("Billing")));
        actions.Children.Add(ui.TaskButton("Refresh", async () =>
        {
            await model.RefreshUsage(model.Accounts.Require());
            if (page == "General") Render();
        }));
        access.Children.Add(actions);
        meetings.Children.Add(new System.Windows.Controls.Border
        {
            Child = access, Padding = new(18, 16, 18, 10), CornerRadius = new(12), Background = Brush(0x18191D),
            BorderBrush = White(0.1), BorderThickness = new(1)
        });
        var language = Section("Language", "Choose how ValtaFen listens and responds");
        // The transcription picker is disabled while the model is working or listening is not
        // idle; the choice applies when the next session starts.
        language.Children.Add(Setting("recording-01", "Transcription language",
            "Applied when your next listening session starts.",
            LanguageSetting("Transcription language", "auto", "Automatic detection", model.Options.TranscriptionLanguage,
                code => model.SetOptions(model.Options with { TranscriptionLanguage = code }),
                !model.Working && model.Phase == Listening.Idle)));
        language.Children.Add(Setting("translate-01", "Output language",
            "The language for AI answers and newly generated notes.",
            LanguageSetting("Output language", "", "Same as app language", model.Options.OutputLanguage,
                code => model.SetOptions(model.Options with { OutputLanguage = code }))));
        // The app language picker has no special entry and re-renders after saving, so every text
        // is translated again.
        language.Children.Add(Setting("translate-01", "App language",
            "The language used by ValtaFen's interface.",
            LanguageSetting("App language", null, "", model.Preferences.Locale,
                code => { model.SetPreferences(model.Preferences with { Locale = code }); Render(); })));
        var audio = Section("Audio Settings", "Test your audio input before joining a call");
        var meter = new System.Windows.Controls.ProgressBar { Minimum = 0, Maximum = 1, Visibility = System.Windows.Visibility.Collapsed, Height = 6 };
        var feedback = ui.Text("", 12, true, true);
        var test = Button("Test Microphone", () => { }, null);
        // Runs the level meter until it finishes or is cancelled. The token is linked to the
        // account scope's token, so the test stops when that token is cancelled. micTest holds the
        // source, so a second click, Navigate or window closing can cancel it. The progress
        // callback updates the meter only while this test is current and the page has not been
        // re-rendered.
        async Task MicrophoneCheck()
        {
            var scope = model.Accounts.Require();
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
            micTest = operation;
            int revision = generation;
            var progress = new Progress<double>(value =>
            {
                if (micTest == operation && generation == revision) meter.Value = value;
            });
            meter.Visibility = System.Windows.Visibility.Visible;
            test.Content = ui.T("Stop Test");
            feedback.Text = ui.T("Speak to test your microphone. Audio stays on this device.");
            try
            {
                await AudioCapture.MeasureMicrophone(progress, operation.Token);
                feedback.Text = ui.T("Microphone test finished. No audio was saved or uploaded.");
            }
            catch (OperationCanceledException)
            {
                feedback.Text = ui.T("Microphone test stopped.");
            }
            catch (Exception exception)
            {
                model.Report(exception);
            }
            finally
            {
                // micTest is cleared only if it still refers to this test, leaving a newer test
                // untouched; the source itself is disposed by the using declaration when the
                // method ends.
                if (micTest == operation) micTest = null;
                meter.Visibility = System.Windows.Visibility.Collapsed;
                test.Content = ui.T("Test Microphone");
            }
        }
        // The same button starts and stops the test: a running test is cancelled, and otherwise a
        // new test starts only when an account is signed in.
        test.Click += (_, _) =>
        {
            if (micTest is not null) micTest.Cancel();
            else if (model.Accounts.Scope is not null) _ = MicrophoneCheck();
        };
        // The button is disabled while a listening session is not idle.
        test.IsEnabled = model.Phase == Listening.Idle;
        audio.Children.Add(Setting("microphone-01", "Microphone Source", "Default · " + AudioCapture.DefaultMicrophone(), test));
        audio.Children.Add(meter); audio.Children.Add(feedback);
        var setupActions = Ui.Wrap();
        setupActions.Children.Add(Button("Prepare interview", () => Navigate("Profile")));
        setupActions.Children.Add(Button("Choose screen sources", () => Navigate("Sources")));
        setupActions.Children.Add(Button("Audio setup", () => Navigate("Audio setup")));
        audio.Children.Add(setupActions);
        audio.Children.Add(Button("Copy participant notice", () =>
        {
            System.Windows.Clipboard.SetText(ui.T("With your permission, I would like to use an AI assistant to process selected audio and keep interview notes. Please let me know if this is not allowed."));
        }, "clipboard-check"));

        var assistant = Section("Assistant", "Listening, appearance and local history");
        // Toggle adds a checkbox row to the Assistant section. apply turns the new checked value
        // into updated options, which ApplyOption saves.
        System.Windows.Controls.CheckBox Toggle(string icon, string title, string detail, bool value, Func<bool, AccountPreferences> apply)
        {
            var toggle = new System.Windows.Controls.CheckBox { IsChecked = value, Margin = new(0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetName(toggle, ui.T(title));
            toggle.Click += (_, _) => ApplyOption(() => model.SetOptions(apply(toggle.IsChecked == true)));
            assistant.Children.Add(Setting(icon, title, detail, toggle));
            return toggle;
        }
        Toggle("glasses-01", "Automatic interview help", "Suggest an answer when a question is detected.",
            model.Options.Automatic, value => model.Options with { Automatic = value });
        Toggle("grid-01", "Compact assistant", "Use a shorter assistant bar.",
            model.Options.Compact, value => model.Options with { Compact = value });
        Toggle("book-open-01", "Save interview history on this device",
            "Keep transcripts and notes locally.",
            model.Options.SaveHistory, value => model.Options with { SaveHistory = value });
        // The slider snaps to 0.05 steps between 0.5 and 1 and commits only on mouse-up or key-up,
        // so dragging does not save every intermediate value.
        var opacity = new System.Windows.Controls.Slider { Minimum = .5, Maximum = 1, Value = model.Options.Opacity, TickFrequency = .05, IsSnapToTickEnabled = true, Width = 165 };
        opacity.PreviewMouseLeftButtonUp += (_, _) => ApplyOption(() => model.SetOptions(model.Options with { Opacity = opacity.Value }));
        opacity.PreviewKeyUp += (_, _) => ApplyOption(() => model.SetOptions(model.Options with { Opacity = opacity.Value }));
        assistant.Children.Add(Setting("monitor-01", "Overlay opacity", "Choose how transparent the assistant appears.", opacity));
        var periods = new[] { 7, 30, 90 };
        // Retention is offered as 7, 30 or 90 days. A stored value outside these gives index -1,
        // so nothing is selected and nothing changes until the user picks one.
        var retain = new System.Windows.Controls.ComboBox { ItemsSource = periods.Select(days => $"{days} days"), SelectedIndex = Array.IndexOf(periods, model.Options.Retention), Width = 165 };
        retain.SelectionChanged += (_, _) =>
        {
            if (retain.SelectedIndex >= 0) ApplyOption(() => model.SetOptions(model.Options with { Retention = periods[retain.SelectedIndex] }));
        };
        assistant.Children.Add(Setting("book-open-01", "History retention", "How long to keep interviews on this device.", retain));
        var assistantActions = Ui.Wrap();
        assistantActions.Margin = new(63, 2, 0, 0);
        assistantActions.Children.Add(Button("Reset overlay position", desktop.Overlay.ResetPosition));
        assistantActions.Children.Add(Button("Delete local interview history", () =>
        {
            if (Confirm("Delete saved interviews from this Windows device?")) model.DeleteLocalData();
        }, "trash-01"));
        assistant.Children.Add(assistantActions);
        var account = Section("Account and app", "");
        var accountActions = Ui.Wrap();
        accountActions.Children.Add(Button("Reset onboarding", ReplayGuide));
        accountActions.Children.Add(ui.TaskButton("Log out", SignOut));
        accountActions.Children.Add(ui.TaskButton("Quit", desktop.Quit));
        account.Children.Add(accountActions);
        return Surface(body, 720);
    }

    /// <summary>
    /// Builds a three-column row: a 48-pixel icon chip, title and detail text filling the middle,
    /// and the caller's control on the right, all centred vertically. The control becomes a child
    /// of this grid, so it cannot already have a parent.
    /// </summary>
    private System.Windows.FrameworkElement Setting(string icon, string title, string detail, System.Windows.FrameworkElement control)
    {
        var grid = new System.Windows.Controls.Grid { Margin = Ui.Below(14) };
        grid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        var chip = new System.Windows.Controls.Border
        {
            Width = 48, Height = 48, CornerRadius = new(10), Background = Brush(0x26272B),
            Child = Ui.Icon(icon, 22, Brush(0xC9CBD1))
        };
        chip.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        grid.Children.Add(chip);
        var copy = Ui.Column();
        copy.Margin = new(15, 0, 15, 0); copy.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var text = ui.Text(title, 14, false, true);
        text.FontWeight = System.Windows.FontWeights.SemiBold;
        copy.Children.Add(text);
        var detailText = ui.Text(detail, 12, false, true);
        detailText.Foreground = Brush(0x98999F);
        detailText.Margin = new(0, 3, 0, 0);
        copy.Children.Add(detailText);
        System.Windows.Controls.Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        System.Windows.Controls.Grid.SetColumn(control, 2);
        control.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// Offers the languages whose codes are en, ar, fr, es or de, with an extra first entry for
    /// specialCode unless it is null. The selected index is the entry whose code equals current,
    /// and a code not in the list leaves nothing selected. Choosing an entry passes its code to
    /// select through ApplyOption.
    /// </summary>
    private System.Windows.FrameworkElement LanguageSetting(string label, string? specialCode, string special, string current,
        Action<string> select, bool enabled = true)
    {
        var reviewed = Ui.Languages.Where(item => item.Code is "en" or "ar" or "fr" or "es" or "de");
        var languages = specialCode == null
            ? reviewed.ToArray()
            : reviewed.Prepend((Code: specialCode, Name: ui.T(special))).ToArray();
        var picker = new System.Windows.Controls.ComboBox
        {
            Width = 165,
            ItemsSource = languages.Select(lang => lang.Name),
            IsEnabled = enabled,
            SelectedIndex = Array.FindIndex(languages, lang => lang.Code == current)
        };
        System.Windows.Automation.AutomationProperties.SetName(picker, ui.T(label));
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedIndex >= 0)
                ApplyOption(() => select(languages[picker.SelectedIndex].Code));
        };
        return picker;
    }
}
