/*
 * Defines the dashboard window and its shared rendering machinery. Navigate records the page,
 * cancels the microphone test and clears the tour handler, then calls Render. Render rebuilds the
 * navigation bar and puts the page built by the matching method into the host, showing a fallback
 * message if building throws. Render and account changes both increment generation, which async
 * handlers compare to discard stale results. The window hides instead of closing unless the
 * desktop is exiting, and the guide flow is steered by SetLesson, ReplayGuide and FinishTutorial.
 */
using System.Text.Json;
using System.Windows.Media.Animation;
using System.Diagnostics;
using ValtaFen.Core;

namespace ValtaFen.Windows;

internal sealed partial class Dashboard : System.Windows.Window
{
    private readonly Workspace model;
    private readonly Desktop desktop;
    private readonly Ui ui;
    private readonly System.Windows.Controls.TextBlock notice;
    private readonly System.Windows.Controls.DockPanel root = new();
    private readonly System.Windows.Controls.Border host = new();
    private readonly System.Windows.Controls.StackPanel navigation = Ui.Row();
    /// <summary>
    /// Current page name; Render switches on it, and unknown names fall back to General.
    /// </summary>
    private string page = "Welcome";
    /// <summary>
    /// Guide lesson: 0 is welcome, 1 audio setup, 2 to 9 tutorial steps and 10 the upgrade screen.
    /// It is reset to 2 on account change and on guide replay.
    /// </summary>
    private int lesson = 2;
    /// <summary>
    /// Incremented by every Render and every account change; async callbacks capture it and stop
    /// once it has moved.
    /// </summary>
    private int generation;
    /// <summary>
    /// The price cards start on the annual cadence.
    /// </summary>
    private bool annual = true;
    private Mode? selectedMode;
    private Session? selectedRecord;
    private bool refreshingBilling;
    private bool billingOpened;
    private BillingStatus? billing;
    /// <summary>
    /// Set by the current tutorial step and cleared by Navigate and Render; HandleTutorialShortcut
    /// forwards shortcut indices to it.
    /// </summary>
    private Action<int>? tourShortcut;
    /// <summary>
    /// The tutorial demo flags survive re-renders and are reset only by ReplayGuide.
    /// </summary>
    private bool demoListening;
    private bool demoPaused;
    private bool demoStopped;
    private bool demoTranscript;
    private bool demoPrivate;
    /// <summary>
    /// True only after a sound test succeeded for the switch values currently shown on the audio
    /// setup page.
    /// </summary>
    private bool setupChecked;
    private CancellationTokenSource? micTest;

    public Dashboard(Desktop desktop, Workspace model)
    {
        this.desktop = desktop;
        this.model = model;
        ui = new(model);
        Style = (System.Windows.Style)System.Windows.Application.Current.FindResource(typeof(System.Windows.Window));
        Title = "ValtaFen";
        Width = 940;
        Height = 680;
        MinWidth = 640;
        MinHeight = 530;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Content = root;
        navigation.Background = Ui.Color("Panel");
        navigation.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var navigationBar = new System.Windows.Controls.Border
        {
            Background = Ui.Color("Panel"),
            BorderBrush = Ui.Color("Border"),
            BorderThickness = new(0, 0, 0, 1),
            Child = navigation,
            Padding = new(12, 8, 12, 5)
        };
        System.Windows.Controls.DockPanel.SetDock(navigationBar, System.Windows.Controls.Dock.Top);
        root.Children.Add(navigationBar);
        notice = ui.Text("", 13, true, true);
        notice.Margin = new(22, 8, 22, 8);
        System.Windows.Controls.DockPanel.SetDock(notice, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(notice);
        root.Children.Add(host);
        // Changed only refreshes the status line; pages are rebuilt only by Render.
        model.Changed += RefreshStatus;
        // On an account change, cached selections and billing from the previous account are
        // dropped and generation moves on, so pending async work for the old account is ignored.
        model.AccountChanged += () =>
        {
            generation++;
            selectedRecord = null;
            selectedMode = null;
            billing = null;
            lesson = 2;
        };
        // Closing hides the window unless the desktop is exiting; a running microphone test is
        // cancelled in both cases.
        Closing += (_, args) =>
        {
            micTest?.Cancel();
            if (desktop.Exiting) return;
            args.Cancel = true;
            Hide();
        };
        // Each activation calls RefreshBilling, which does nothing unless billing is on screen.
        Activated += async (_, _) => await RefreshBilling();
        SourceInitialized += (_, _) => Native.Style(this);
    }

    /// <summary>
    /// Billing clears the cached status and schedules a refresh through the dispatcher, so it runs
    /// after the Render below. History clears the selection, so it opens on the placeholder.
    /// </summary>
    public void Navigate(string target)
    {
        micTest?.Cancel();
        page = target;
        tourShortcut = null;
        if (page is "History") selectedRecord = null;
        if (page is "Billing")
        {
            billing = null;
            if (!refreshingBilling)
                Dispatcher.BeginInvoke(async () => await RefreshBilling());
        }
        Render();
    }

    private void RefreshStatus()
    {
        notice.Text = ui.T(model.Status);
        notice.Visibility = notice.Text.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Generation moves on and tourShortcut is cleared before the page method runs, so the new page
    /// installs its own handler and async work from the old page stops. The tab bar appears only
    /// for signed-in users on a tab page, History gets its own four-button bar, and other pages
    /// hide the bar.
    /// </summary>
    private void Render()
    {
        generation++;
        tourShortcut = null;
        FlowDirection = ui.Direction;
        navigation.Children.Clear();
        var shell = Tabs.Any(tab => tab.Name == page);
        if (model.Accounts.Scope != null && shell)
            foreach (var (name, icon) in Tabs)
            {
                var tab = name;
                var button = ui.Button(name, () => Navigate(tab), null, page == name);
                var stack = Ui.Column();
                stack.Children.Add(Ui.Icon(icon, 19, Ui.Color(page == name ? "Text" : "Muted")));
                var label = ui.Text(name, 12, page != name, true);
                label.Margin = new(0, 5, 0, 0);
                label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                stack.Children.Add(label);
                button.Content = stack;
                button.MinWidth = 76;
                button.MinHeight = 58;
                if (page == name)
                    button.Background = Ui.Color("Raised");
                else
                    button.Background = System.Windows.Media.Brushes.Transparent;
                navigation.Children.Add(button);
            }
        else if (model.Accounts.Scope != null && page == "History")
        {
            navigation.Children.Add(ui.Button("Assistant", () => desktop.Overlay.Open(true), "message-chat-circle"));
            navigation.Children.Add(ui.Button("History", () => Navigate("History"), "book-open-01", true));
            navigation.Children.Add(ui.Button("Practice", () => Navigate("Practice"), "graduation-hat-02"));
            navigation.Children.Add(ui.Button("Settings", () => Navigate("General"), "settings-01"));
        }
        // root.Children[0] is the navigation bar border, the first child added in the constructor.
        root.Children[0].Visibility = navigation.Children.Count == 0
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        try
        {
            host.Child = page switch
            {
                "Welcome" => Welcome(),
                "Audio setup" => AudioSetup(),
                "Tutorial" => Tutorial(),
                "History" => History(),
                "Practice" => Practice(),
                "General" => General(),
                "Sources" => Sources(),
                "Modes" => Modes(),
                "Keybinds" => Keybinds(),
                "Profile" => Profile(),
                "Billing" => Billing(),
                "About" => About(),
                _ => General()
            };
        }
        catch (Exception exception)
        {
            // A failure while building is reported and the page replaced with a message, leaving
            // the rest of the window usable.
            model.Report(exception);
            host.Child = ui.Text("This page could not be opened.", 14, translate: true);
        }
        RefreshStatus();
    }

    /// <summary>
    /// Pads the page, caps its width, left-aligns any direct child button set to stretch, and wraps
    /// it in a dark scroll viewer.
    /// </summary>
    private System.Windows.FrameworkElement Surface(System.Windows.Controls.StackPanel content, double max = 760)
    {
        content.Margin = new(36, 32, 36, 32);
        content.MaxWidth = max;
        foreach (var button in content.Children.OfType<System.Windows.Controls.Button>())
            if (button.HorizontalAlignment == System.Windows.HorizontalAlignment.Stretch)
                button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var scroll = Ui.Scroll(content);
        scroll.Background = Brush(0x0B0F10);
        return scroll;
    }

    private void Explain(System.Windows.Controls.Panel panel, string description)
    {
        var text = ui.Text(description, 13, false, true);
        text.Foreground = Brush(0x98999F);
        text.LineHeight = 19;
        text.Margin = Ui.Below(16);
        panel.Children.Add(text);
    }

    /// <summary>
    /// Wraps the action so exceptions are reported. Secondary buttons get the Action style and main
    /// buttons are left-aligned.
    /// </summary>
    private System.Windows.Controls.Button Button(string label, System.Action action, string? icon = null, bool main = false)
    {
        var button = ui.Button(label, () =>
        {
            try { action(); }
            catch (Exception exception) { model.Report(exception); }
        }, icon, main);
        if (!main)
            button.Style = (System.Windows.Style)FindResource("Action");
        else
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        return button;
    }

    /// <summary>
    /// Adds an app language picker limited to the codes en, ar, fr, es and de; compact mode shows
    /// an icon instead of a label. Choosing saves the locale and re-renders, and any failure is
    /// reported.
    /// </summary>
    private void ChooseLanguage(System.Windows.Controls.Panel panel, bool compact = false)
    {
        if (compact)
        {
            var icon = Ui.Icon("translate-01", 15, White(0.45));
            icon.Margin = new(0, 0, 7, 0);
            panel.Children.Add(icon);
        }
        else
        {
            panel.Children.Add(ui.Text("App language", 13, true, true));
        }
        var reviewed = Ui.Languages.Where(item => item.Code is "en" or "ar" or "fr" or "es" or "de").ToArray();
        var languages = Ui.Choice(panel, ui.T("App language"),
            reviewed.Select(l => l.Name), Array.FindIndex(reviewed, item => item.Code == model.Preferences.Locale));
        if (compact)
        {
            languages.Margin = new(0);
            languages.MinWidth = 118;
            languages.MinHeight = 30;
            languages.FontSize = 12;
            languages.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        }
        languages.SelectionChanged += (_, _) =>
        {
            if (languages.SelectedIndex < 0) return;
            try
            {
                model.SetPreferences(model.Preferences with { Locale = reviewed[languages.SelectedIndex].Code });
                Render();
            }
            catch (Exception exception) { model.Report(exception); }
        };
    }

    /// <summary>
    /// Shows the identity, preferences, gateway origin and interview preparation fields. The avatar
    /// appears only when signed in and Links.ProfileAvatar accepts the URL, and it loads once the
    /// image enters the tree. The saved display name takes precedence over the identity name.
    /// </summary>
    private System.Windows.FrameworkElement Profile()
    {
        var panel = Ui.Column();
        panel.Children.Add(ui.Heading("Profile details", 28, true));
        var identity = model.Identity;
        if (identity != null)
        {
            if (model.Accounts.Scope is { } signedIn && ValtaFen.Core.Links.ProfileAvatar(identity.AvatarURL) != null)
            {
                var photo = new System.Windows.Controls.Image
                {
                    Width = 52,
                    Height = 52,
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = Ui.Below(8)
                };
                photo.Loaded += async (_, _) => photo.Source = await desktop.GetAvatar(identity.AvatarURL!, signedIn);
                panel.Children.Add(photo);
            }
            if (!string.IsNullOrWhiteSpace(model.Options.DisplayName) || !string.IsNullOrWhiteSpace(identity.Name))
                panel.Children.Add(ui.Text(string.IsNullOrWhiteSpace(model.Options.DisplayName) ? identity.Name! : model.Options.DisplayName,
                    17, false, false));
            if (!string.IsNullOrWhiteSpace(identity.Email)) Explain(panel, identity.Email!);
            Explain(panel, identity.Provider is "google" ? "Connected with Google" : "Signed in with email");
        }
        var actions = Ui.Wrap();
        actions.Children.Add(Button("Update profile", UpdateDisplayName, "user-circle"));
        actions.Children.Add(ui.TaskButton("Refresh profile", async () =>
        {
            await model.RefreshIdentity(model.Accounts.Require());
            if (page == "Profile") Render();
        }));
        actions.Children.Add(ui.TaskButton("Log out", SignOut));
        panel.Children.Add(actions);
        if (model.Accounts.Scope is { } scope)
        {
            var expander = new System.Windows.Controls.Expander { Header = ui.T("Account ID"), Margin = Ui.Below(15) };
            expander.Content = new System.Windows.Controls.TextBox
            {
                Text = scope.UserID,
                IsReadOnly = true,
                MaxWidth = 375,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            panel.Children.Add(expander);
        }
        panel.Children.Add(ui.Heading("Preferences", 19, true));
        // Index 1 maps to light and 0 to dark, so any stored appearance other than light shows as
        // Dark.
        var appearance = Ui.Choice(panel, ui.T("Appearance"), new[] { ui.T("Dark"), ui.T("Light") },
            model.Options.Appearance == "light" ? 1 : 0);
        appearance.SelectionChanged += (_, _) => ApplyOption(() => model.SetOptions(model.Options
            with
        { Appearance = appearance.SelectedIndex == 1 ? "light" : "dark" }));
        ChooseLanguage(panel);
        var taskbar = ui.Check(panel, "Show taskbar icon when exclusion is off", model.Options.ShowTaskbar);
        // The taskbar option is disabled while screen-sharing exclusion is requested.
        taskbar.IsEnabled = !model.PrivacyRequested;
        taskbar.Click += (_, _) => ApplyOption(() => model.SetOptions(model.Options
            with
        { ShowTaskbar = taskbar.IsChecked == true }));
        panel.Children.Add(ui.Text("Gateway origin", 13, true, true));
        panel.Children.Add(ui.Text(model.GatewayOrigin.AbsoluteUri, 13, true, false));
        Explain(panel, "Sign out before changing the gateway.");

        panel.Children.Add(ui.Heading("Interview preparation", 21, true));
        var role = ui.Field(panel, "Target role", model.Profile.Role, 300, 0);
        var experience = ui.Field(panel, "Experience or résumé", model.Profile.Experience, 100_000, 110);
        var job = ui.Field(panel, "Job description", model.Profile.JobDescription, 30_000, 100);
        var profileActions = Ui.Wrap();
        profileActions.Children.Add(Button("Import résumé", () =>
        {
            if (PickText() is not { } path) return;
            // Importing a résumé only fills the field; the profile is stored only by Save profile.
            experience.Text = Documents.ReadText(path, 100_000);
        }, "upload-01"));
        profileActions.Children.Add(Button("Save profile", () => model.SaveProfile(new Profile(role.Text.Trim(), experience.Text.Trim(), job.Text.Trim())), "check", true));
        profileActions.Children.Add(Button("Clear profile", () =>
        {
            if (!Confirm("Clear the interview preparation profile on this device?")) return;
            model.SaveProfile(new Profile("", "", "")); Render();
        }, "trash-01"));
        panel.Children.Add(profileActions);
        Explain(panel, "ValtaFen includes this context when you request an AI answer.");
        panel.Children.Add(ui.TaskButton("Delete ValtaFen account", async () =>
        {
            if (Confirm("Permanently delete this ValtaFen account and its local data? This cannot be undone."))
                await model.DeleteAccount();
        }, "trash-01"));
        return Surface(panel);
    }

    private string? PickText()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            CheckFileExists = true,
            Filter = "PDF and text|*.pdf;*.txt;*.md;*.csv;*.log|Text|*.txt;*.md;*.csv;*.log|PDF|*.pdf"
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private bool Confirm(string message)
    {
        return System.Windows.MessageBox.Show(this, ui.T(message), "ValtaFen",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No) ==
            System.Windows.MessageBoxResult.Yes;
    }

    private System.Windows.FrameworkElement About()
    {
        var panel = Ui.Column();
        panel.Children.Add(ui.Heading("About", 21, true));
        Explain(panel, "Release notes, setup help, and app information");
        var hero = Ui.Column();
        hero.Children.Add(ui.Heading("Welcome to ValtaFen", 16, true));
        Explain(hero, "Your real-time AI assistant for meetings, interviews, and everyday questions.");
        foreach (var feature in new[]
        {
            "Switch quickly between recent modes and manage custom prompts and files.",
            "Browse saved sessions, view transcripts, and resume a conversation.",
            "Read structured answers with clear lists, headings, and code blocks."
        }) hero.Children.Add(ui.Text("• " + ui.T(feature), 13, true, false));
        var card = GuideCard(hero, Ui.Gap(19), 12);
        card.Margin = Ui.Below(20);
        panel.Children.Add(card);
        panel.Children.Add(Setting("book-open-01", "Setup guide",
            "Revisit permissions, shortcuts, and the basics of ValtaFen.",
            Button("Open guide", ReplayGuide, "chevron-right")));
        panel.Children.Add(Setting("info-circle", "ValtaFen Version",
            "The desktop version currently installed.",
            ui.Text(Desktop.Version, 13, true, false)));
        // After checking, a missing release is reported to the user; otherwise the update is
        // installed.
        var update = ui.TaskButton("Check for updates", async () =>
        {
            await desktop.Updater.Check();
            if (desktop.Updater.Release == null)
                model.Say("No Windows update is currently available.");
            else
                await desktop.InstallUpdate();
        });
        update.Style = (System.Windows.Style)FindResource("Action");
        update.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        panel.Children.Add(update);
        var links = Ui.Wrap();
        links.Children.Add(Button("ValtaFen website", () => Desktop.OpenPublic("/")));
        links.Children.Add(Button("Privacy policy", () => Desktop.OpenPublic("/privacy"), "shield-tick"));
        panel.Children.Add(links);
        return Surface(panel, 780);
    }

    /// <summary>
    /// Splits a 0xRRGGBB integer into bytes, with the byte casts dropping higher bits, so 0x123456
    /// gives red 0x12, green 0x34 and blue 0x56.
    /// </summary>
    internal static System.Windows.Media.SolidColorBrush Brush(int rgb)
    {
        return new(System.Windows.Media.Color.FromRgb(
            (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
    }

    /// <summary>
    /// Returns true, claiming the shortcut, whenever the visible window shows a guide page, even if
    /// the current step installed no handler; otherwise returns false.
    /// </summary>
    public bool HandleTutorialShortcut(int shortcut)
    {
        if (!IsVisible || page is not ("Welcome" or "Audio setup" or "Tutorial")) return false;
        tourShortcut?.Invoke(shortcut);
        return true;
    }

    /// <summary>
    /// Refuses while listening is not idle. Otherwise it resets the lesson, the demo flags and the
    /// sound-check state, hides the overlay and starts again at Welcome.
    /// </summary>
    private void ReplayGuide()
    {
        if (model.Phase != Listening.Idle)
            throw new UserError("Finish your session before replaying the guide.", null);
        lesson = 2;
        demoListening = demoPaused = demoStopped = demoTranscript = demoPrivate = false;
        setupChecked = false;
        desktop.Overlay.Hide();
        Navigate("Welcome");
    }

    /// <summary>
    /// lesson is set before Navigate because Render reads it. Lesson 10 also schedules a billing
    /// refresh, since Navigate does so only for the Billing page and ShowingBilling is true for
    /// lesson 10.
    /// </summary>
    private void SetLesson(int number)
    {
        lesson = number;
        Navigate(number switch
        {
            0 => "Welcome",
            1 => "Audio setup",
            _ => "Tutorial"
        });
        if (number == 10)
            Dispatcher.BeginInvoke(async () => await RefreshBilling());
    }

    /// <summary>
    /// Ending the guide needs a signed-in account and recorded audio consent; otherwise it returns
    /// to Welcome or to lesson 1. On success it marks onboarding done, opens the overlay and hides
    /// the dashboard.
    /// </summary>
    private void FinishTutorial()
    {
        if (model.Accounts.Scope is null)
        {
            Navigate("Welcome");
            return;
        }
        if (!model.Options.AudioConsent)
        {
            model.Say("Finish audio setup to start using ValtaFen.");
            SetLesson(1);
            return;
        }
        model.SetPreferences(model.Preferences with { Onboarded = true });
        desktop.Overlay.Open(true);
        Hide();
    }
}
