/*
 * Builds the dashboard's feature pages: mode editing, keybinds, practice, the interview history
 * with export, and billing with creator codes. Small helpers for option changes, sign-out and the
 * display-name dialog sit alongside them. Each page method reads the current model and dashboard
 * fields, builds a fresh element tree, and wires controls that change the model and then call
 * Render or Navigate. Async handlers check the page, the selected record or the account scope
 * after each await, so results for a page or account the user has left are ignored. Billing status
 * lives in the billing field and is fetched by RefreshBilling, which refreshingBilling guards
 * against overlapping runs.
 */
using System.Text;
using System.Text.Json;
using ValtaFen.Core;

namespace ValtaFen.Windows;

internal sealed partial class Dashboard
{
    /// <summary>
    /// The left column lists modes under a New Mode button and the right column edits the selected
    /// mode. The selection falls back from the stored selectedMode ID, to the active mode, to the
    /// first mode, and is written back so later renders keep it.
    /// </summary>
    private System.Windows.FrameworkElement Modes()
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(228) });
        grid.ColumnDefinitions.Add(new());
        var list = Ui.Column();
        list.Margin = new(12, 14, 8, 12);
        list.Children.Add(Button("New Mode", () =>
        {
            // A new mode gets a random GUID ID and is saved immediately, then selected so the
            // editor opens on it.
            var mode = new Mode(Guid.NewGuid().ToString(), "Untitled Mode", "file", "", new());
            model.SaveMode(mode); selectedMode = mode; Render();
        }, "plus", true));
        // The New Mode button is the last child at this point, so [^1] retrieves it to stretch it
        // across the list.
        var add = (System.Windows.FrameworkElement)list.Children[^1];
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        add.Margin = Ui.Below(10);
        var value = model.Modes
            .FirstOrDefault(item => item.ID == selectedMode?.ID) ??
            model.Modes.FirstOrDefault(item => item.ID == model.Options.ActiveMode) ?? model.Modes[0];
        selectedMode = value;
        foreach (var item in model.Modes)
        {
            var mode = item;
            var button = Button(mode.Name, () => { selectedMode = mode; Render(); }, ModeIcon(mode.Icon), mode.ID == selectedMode?.ID);
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            button.Margin = Ui.Below(2);
            if (mode.ID != selectedMode?.ID)
            {
                button.Background = System.Windows.Media.Brushes.Transparent;
                button.BorderThickness = new(0);
            }
            else
            {
                button.Background = Ui.Color("Raised");
                button.Foreground = Ui.Color("Text");
            }
            list.Children.Add(button);
        }
        grid.Children.Add(Ui.Scroll(list));
        var panel = Ui.Column();
        panel.Children.Add(ui.Heading(value.Name, 28, true));
        // A mode whose ID matches a preset is built in: its name is read-only and it offers
        // Restore default instead of Delete.
        var preset = model.Presets.FirstOrDefault(item => item.ID == value.ID);
        // The mode with ID "general" gets no editable fields at all.
        if (value.ID == "general")
        {
            Explain(panel, "The default mode. No custom prompt or attached files.");
        }
        else
        {
            var name = ui.Field(panel, "Mode name", value.Name, 80);
            name.IsReadOnly = preset != null;
            var instructions = ui.Field(panel, "Instructions", value.Instructions, 12_000, 220);
            // Files are edited in a local copy. Attaching or removing only changes this list and
            // its rows, and nothing reaches the model until Save mode.
            var files = value.Files.ToList();
            var fileRows = Ui.Column();
            panel.Children.Add(fileRows);
            // show clears the rows and rebuilds one row per file after each change; each Remove
            // handler captures its own file.
            void show()
            {
                fileRows.Children.Clear();
                foreach (var file in files.ToArray())
                {
                    var row = Ui.Wrap();
                    row.Children.Add(ui.Text(file.Name, 14, translate: false));
                    row.Children.Add(Button("Remove", () => { files.Remove(file); show(); }, "trash-01"));
                    fileRows.Children.Add(row);
                }
            }
            show();
            panel.Children.Add(Button("Attach PDF or text", () =>
            {
                // The limits are at most five files, a 20,000 argument to ReadText per file, and a
                // combined text length of 50,000. For example, files totalling 45,000 characters
                // plus a new 6,000-character file give 51,000, so the new file is rejected before
                // it is added.
                if (files.Count >= 5) throw new UserError("A mode supports up to five files.");
                if (PickText() is not { } path) return;
                var text = Documents.ReadText(path, 20_000);
                if (files.Sum(item => item.Text.Length) + text.Length > 50_000)
                    throw new UserError("Mode files exceed the total character limit.");
                // The stored file name is passed through Wire.Bound with a limit of 200.
                files.Add(new(Wire.Bound(Path.GetFileName(path), 200), text));
                show();
            }, "upload-01"));
            var modeActions = Ui.Wrap();
            modeActions.Children.Add(Button("Save mode", () =>
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new UserError("Enter a mode name.");
                // A blank name is rejected first; otherwise name, instructions and files replace
                // those on the selected record, with the text trimmed.
                model.SaveMode(value with { Name = name.Text.Trim(), Instructions = instructions.Text.Trim(), Files = files.ToList() });
                Render();
            }, "check", true));
            if (preset == null)
                modeActions.Children.Add(Button("Delete mode", () =>
                {
                    if (!Confirm("Delete this custom mode?")) return;
                    model.DeleteMode(value); selectedMode = null; Render();
                }, "trash-01"));
            else
                modeActions.Children.Add(Button("Restore default", () =>
                {
                    if (!Confirm("Restore the default instructions and clear attached files?")) return;
                    // Restore saves the preset's own values with its file list emptied, discarding
                    // any edits to this mode.
                    model.SaveMode(preset with { Files = new() }); Render();
                }));
            panel.Children.Add(modeActions);
        }
        // The button reads Active and is disabled when this mode is already active.
        var active = Button(model.Options.ActiveMode == value.ID ? "Active" : "Set active",
            () => { model.ActivateMode(value.ID); Render(); }, "check");
        active.IsEnabled = model.Options.ActiveMode != value.ID;
        panel.Children.Add(active);
        var editor = Surface(panel, 760);
        System.Windows.Controls.Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
        return grid;
    }

    /// <summary>
    /// Maps stored icon keys to icon resource names; any unknown key falls back to the generic file
    /// icon.
    /// </summary>
    private static string ModeIcon(string icon)
    {
        return icon switch
        {
            "graduation" => "graduation-hat-02",
            "chat" => "message-chat-circle",
            "code" => "code-01",
            "cpu" => "cpu-chip-01",
            "chart" => "presentation-chart-01",
            "clipboard" => "clipboard-check",
            "building" => "building-02",
            "briefcase" => "briefcase-01",
            "video" => "video-recorder",
            "book" => "book-open-01",
            _ => "file-06"
        };
    }

    /// <summary>
    /// Re-renders only while the Keybinds page is shown, so other pages keep any input in progress.
    /// </summary>
    public void RefreshShortcuts()
    {
        if (page == "Keybinds") Render();
    }

    /// <summary>
    /// Shows one row per overlay shortcut, each with Change and Reset. Change puts its row into
    /// capture mode until the button loses keyboard focus, and the next non-modifier key is sent to
    /// SetShortcut.
    /// </summary>
    private System.Windows.FrameworkElement Keybinds()
    {
        var panel = Ui.Column();
        panel.Children.Add(ui.Heading("Keybinds", 28, true));
        Explain(panel, "Global shortcuts work while ValtaFen runs. Choose Change, then press a letter, number, function key, or arrow. Add Shift to a move shortcut for a larger step.");
        if (desktop.Overlay.ShortcutFailure is { } failure) Explain(panel, failure);
        for (int item = 0; item < desktop.Overlay.Shortcuts.Count; item++)
        {
            int index = item;
            var actions = Ui.Row();
            var change = Button("Change", () => { }, "keyboard-01");
            // The idle content is kept so losing focus can restore the original label.
            var idle = change.Content;
            bool waiting = false;
            change.Click += (_, _) => { waiting = true; change.Content = ui.T("Press a key…"); change.Focus(); };
            change.LostKeyboardFocus += (_, _) => { waiting = false; change.Content = idle; };
            change.PreviewKeyDown += (_, args) =>
            {
                // Keys pressed together with Alt arrive as Key.System, with the real key in
                // SystemKey.
                var key = args.Key == System.Windows.Input.Key.System ? args.SystemKey : args.Key;
                // Outside capture mode, and for Shift, Ctrl, Alt or Windows keys on their own, the
                // handler returns without marking the event handled, so modifiers can be held
                // while the key is chosen.
                if (!waiting || key is >= System.Windows.Input.Key.LeftShift and <= System.Windows.Input.Key.RightAlt
                    or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin) return;
                args.Handled = true;
                // Escape cancels capture by rebuilding the page instead of binding the key.
                if (key == System.Windows.Input.Key.Escape) { Render(); return; }
                // A rejected key is reported and the page rebuilt, which also ends capture mode.
                try { desktop.Overlay.SetShortcut(index, key); }
                catch (Exception exception) { model.Report(exception); Render(); }
            };
            actions.Children.Add(change);
            actions.Children.Add(Button("Reset", () => desktop.Overlay.ResetShortcut(index)));
            panel.Children.Add(Setting("keyboard-01", desktop.Overlay.Shortcuts[index].Label, desktop.Overlay.ShortcutLabel(index), actions));
        }
        panel.Children.Add(Button("Reset all shortcuts", desktop.Overlay.ResetShortcuts));
        return Surface(panel, 760);
    }

    /// <summary>
    /// Starting practice clears the chat, opens the overlay and sends the entered text as a
    /// practice request. The field is prefilled with the saved profile role.
    /// </summary>
    private System.Windows.FrameworkElement Practice()
    {
        var panel = Ui.Column();
        panel.Children.Add(ui.Heading("Practice interview", 28, true));
        Explain(panel, "ValtaFen asks one role-specific question at a time. Add your target role and job description in Profile.");
        var entry = ui.Field(panel, "What would you like to practice?", model.Profile.Role, 4000, 75);
        panel.Children.Add(ui.TaskButton("Start practice", async () =>
        {
            model.NewChat();
            desktop.Overlay.Open(true);
            await model.Request(entry.Text, "practice", false, false, false);
        }, "play", true));
        panel.Children.Add(Button("Interview preparation", () => Navigate("Profile"), "user-circle"));
        panel.Children.Add(Button("Back to history", () => Navigate("History"), "arrow-left"));
        return Surface(panel, 760);
    }

    /// <summary>
    /// The left column lists saved sessions. Selecting one stores it in selectedRecord and
    /// re-renders, and the right column then shows its actions, notes, editable transcript and
    /// conversation.
    /// </summary>
    private System.Windows.FrameworkElement History()
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(255) });
        grid.ColumnDefinitions.Add(new());
        var list = Ui.Column();
        list.Margin = Ui.Gap(12);
        var listing = new System.Windows.Controls.ListBox { MinHeight = 120, MaxHeight = 490 };
        list.Children.Add(ui.Heading("Interview library", 21, true));
        var records = model.History();
        foreach (var item in records)
        {
            var row = Ui.Column();
            row.Children.Add(ui.Text(item.Title.Length > 0 ? item.Title : ui.T("Interview session"), 14, translate: false));
            row.Children.Add(ui.Text(item.Created.ToLocalTime().ToString("g"), 12, true, false));
            if (item.Interrupted)
                row.Children.Add(ui.Text("Interrupted", 11, true, true));
            // IsSelected is set while the items are built, and the SelectionChanged handler is
            // attached only after they are all added, so restoring the selection does not start
            // another Render.
            listing.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = row, Tag = item, IsSelected = selectedRecord?.ID == item.ID
            });
        }
        if (records.Length == 0) Explain(list, "No interviews saved on this device.");
        list.Children.Add(listing);
        list.Children.Add(Button("New chat", () =>
        {
            model.NewChat();
            desktop.Overlay.Open(true);
        }, "plus"));
        listing.SelectionChanged += (_, _) =>
        {
            // A cleared selection stores null, and the rebuilt page shows the placeholder pane.
            selectedRecord = (listing.SelectedItem as System.Windows.Controls.ListBoxItem)?.Tag as Session;
            Render();
        };
        grid.Children.Add(list);
        var detail = Ui.Column();
        var record = selectedRecord;
        if (record != null)
        {
            detail.Children.Add(ui.Heading(record.Title, 25, false));
            var actions = Ui.Wrap();
            actions.Children.Add(Button("Open in assistant", () =>
            {
                model.Open(record);
                desktop.Overlay.Open(true);
            }, "message-chat-circle"));
            // Notes can only be generated when the session has transcript segments.
            if (record.Segments.Count != 0)
                actions.Children.Add(ui.TaskButton("Generate notes", async () =>
                {
                    var scope = model.Accounts.Require();
                    await model.MakeNotes(scope, record);
                    // After the await, the page is rebuilt only if History is still shown with the
                    // same record selected.
                    if (page == "History" && selectedRecord?.ID == record.ID) Render();
                }, "book-open-01"));
            actions.Children.Add(Button("Export", () => Export(record), "file-06"));
            // Resume is offered only for sessions marked as created on the server.
            if (record.ServerCreated)
                actions.Children.Add(ui.TaskButton("Resume session", async () =>
                {
                    model.Open(record);
                    desktop.Overlay.Open(true);
                    await model.StartOrResume(true, false);
                }, "play"));
            var personalNotes = ui.Field(detail, "Session notes", record.UserNotes, 20_000, 100);
            detail.Children.Add(Button("Save notes", () => model.SaveUserNotes(record, personalNotes.Text), "check"));
            actions.Children.Add(ui.TaskButton("Delete interview", async () =>
            {
                if (!Confirm("Delete this saved interview?")) return;
                await model.Delete(record);
                // The selection is cleared only if the deleted record is still the one on screen.
                if (page == "History" && selectedRecord?.ID == record.ID) { selectedRecord = null; Render(); }
            }, "trash-01"));
            detail.Children.Add(actions);
            if (record.Notes is { } notes)
            {
                detail.Children.Add(ui.Heading("Summary", 19, true));
                Explain(detail, notes.Summary);
                // Points and actions are listed together, and a missing array counts as empty.
                foreach (var item in (notes.Points ?? Array.Empty<NoteItem>()).Concat(notes.Actions ?? Array.Empty<NoteItem>()))
                {
                    detail.Children.Add(ui.Text("• " + item.Text, 14, translate: false));
                    // Only source IDs that parse as GUIDs are cited, shortened to their first
                    // eight characters; any parsed GUID string is at least that long.
                    var citations = (item.SourceIDs ?? Array.Empty<string>()).Where(id => Guid.TryParse(id, out _))
                        .Select(id => "↳ " + id[..8]);
                    detail.Children.Add(ui.Text(string.Join("  ·  ", citations), 11, true, false));
                }
            }
            if (record.Segments.Count != 0) detail.Children.Add(ui.Heading("Transcript", 19, true));
            // Each field shows the corrected text when present and the recognised text otherwise.
            // Track "system" is labelled Meeting and every other track Microphone.
            foreach (var item in record.Final(3000))
            {
                var segment = item;
                var edit = ui.Field(detail, segment.Track == "system" ? "Meeting" : "Microphone", segment.CorrectedText ?? segment.Text, 10_000, 61);
                // Each Save correction handler captures its own segment and text box and
                // re-renders after writing the correction.
                detail.Children.Add(Button("Save correction", () => { model.Correct(record, segment, edit.Text); Render(); }));
            }
            if (record.Turns.Count != 0) detail.Children.Add(ui.Heading("Conversation", 19, true));
            foreach (var item in record.Turns)
            {
                detail.Children.Add(ui.Text(item.Role == "user" ? "Question" : "Answer", 13, true, true));
                detail.Children.Add(new System.Windows.Controls.TextBox { Text = item.Text, IsReadOnly = true, Margin = Ui.Below(12), MinHeight = 0 });
            }
        }
        else
        {
            detail.Children.Add(ui.Heading("History", 28, true));
            Explain(detail, "Select an interview to review its transcript, notes and answers.");
            detail.Children.Add(Button("Start a practice interview", () => Navigate("Practice"), "play", true));
        }
        var result = Surface(detail, 760);
        System.Windows.Controls.Grid.SetColumn(result, 1);
        grid.Children.Add(result);
        return grid;
    }

    /// <summary>
    /// FilterIndex is 1-based. Index 2 writes the session as JSON with the Wire.Json options, index
    /// 4 writes Subtitles(), and Markdown (1) and plain text (3) share the text layout built below.
    /// The file is written as UTF-8, and a cancelled dialog writes nothing.
    /// </summary>
    private void Export(Session record)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "ValtaFen-interview-" + record.Created.ToString("yyyy-MM-dd"),
            Filter = "Markdown|*.md|JSON|*.json|Plain text|*.txt|SubRip subtitles|*.srt",
            AddExtension = true
        };
        // ShowDialog returns a nullable bool, so only an explicit true continues.
        if (dialog.ShowDialog(this) != true) return;
        string content;
        if (dialog.FilterIndex == 2) content = JsonSerializer.Serialize(record, Wire.Json);
        else if (dialog.FilterIndex == 4) content = record.Subtitles();
        else
        {
            // The text layout is the title, then the summary with bullet lines, then the session
            // notes if not blank, then the transcript lines, then the question and answer turns.
            var builder = new StringBuilder().AppendLine(record.Title).AppendLine();
            if (record.Notes is { } notes)
            {
                builder.AppendLine("Summary").AppendLine(notes.Summary).AppendLine();
                foreach (var item in (notes.Points ?? Array.Empty<NoteItem>()).Concat(notes.Actions ?? Array.Empty<NoteItem>()))
                    builder.AppendLine("- " + item.Text);
            }
            if (!string.IsNullOrWhiteSpace(record.UserNotes)) builder.AppendLine("Session notes").AppendLine(record.UserNotes).AppendLine();
            foreach (var item in record.Final(3000))
                builder.AppendLine((item.Track == "system" ? "Meeting" : "Microphone") + ": " + (item.CorrectedText ?? item.Text));
            foreach (var item in record.Turns)
                builder.AppendLine().AppendLine(item.Role == "user" ? "Question" : "Answer").AppendLine(item.Text);
            content = builder.ToString();
        }
        File.WriteAllText(dialog.FileName, content, Encoding.UTF8);
    }

    /// <summary>
    /// Fetches the billing status and then usage for the current scope. It returns at once if a
    /// refresh is already running, billing is not on screen, or no account is signed in. After the
    /// status await, the result is dropped if the user left the billing view or the scope changed,
    /// and errors are reported and the page re-rendered only when neither happened.
    /// refreshingBilling is cleared in finally so a later call can run.
    /// </summary>
    private async Task RefreshBilling()
    {
        if (refreshingBilling || !ShowingBilling || model.Accounts.Scope is not { } scope) return;
        refreshingBilling = true;
        try
        {
            var status = await model.Billing.Status(scope);
            if (!ShowingBilling || scope != model.Accounts.Scope) return;
            billing = status;
            await model.RefreshUsage(scope);
        }
        catch (Exception exception)
        {
            if (ShowingBilling && scope == model.Accounts.Scope) model.Report(exception);
        }
        finally
        {
            refreshingBilling = false;
            if (ShowingBilling && scope == model.Accounts.Scope) Render();
        }
    }

    /// <summary>
    /// Billing counts as visible on the Billing tab and on tutorial lesson 10, which reuses
    /// BillingContent.
    /// </summary>
    private bool ShowingBilling => page == "Billing" || (page == "Tutorial" && lesson == 10);

    private System.Windows.FrameworkElement Billing()
    {
        return Surface(BillingContent(false), 760);
    }

    /// <summary>
    /// onboarding hides the page heading. Without a billing status, only the refresh button, the
    /// usage line and the creator section are shown.
    /// </summary>
    private System.Windows.Controls.StackPanel BillingContent(bool onboarding)
    {
        var panel = Ui.Column();
        if (!onboarding) panel.Children.Add(ui.Heading("Billing", 28, true));
        var refresh = ui.TaskButton("Refresh billing", RefreshBilling, "credit-card-01");
        refresh.Style = (System.Windows.Style)FindResource("Action");
        refresh.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        refresh.Margin = Ui.Below(12);
        panel.Children.Add(refresh);
        if (model.Usage is { } usage)
            Explain(panel, $"{usage.AssistsUsed} / {usage.AssistsLimit} answers · {usage.SecondsUsed / 60} / {usage.SecondsLimit / 60} listening minutes");
        var status = billing;
        if (status != null)
        {
            // Plan codes map to display names, and any other code is shown as Free.
            var name = status.Plan switch { "pro" => "Pro", "privacy" => "Pro + Screen-sharing privacy", _ => "Free" };
            panel.Children.Add(ui.Heading(name, 22, true));
            // Billing counts as configured only when it is enabled and the test-mode flag is
            // known; the plan and manage buttons stay disabled otherwise.
            bool configured = status.Enabled && status.TestMode != null;
            if (!configured)
                Explain(panel, "Billing is temporarily unavailable. Please try refreshing.");
            if (status.AccessIssue is { Length: > 0 } issue)
                Explain(panel, issue switch
                {
                    "refunded_payment" => "This payment was refunded. Paid access is off. Contact support to review your subscription.",
                    "disputed_payment" => "This payment is disputed. Paid access is paused while the dispute is reviewed.",
                    _ => "This payment needs review. Paid access is paused; contact support."
                });
            // The period end is read as Unix milliseconds and shown only when cancellation is
            // scheduled and the value is positive and below the upper bound.
            if (status.CancelAtPeriodEnd && status.PeriodEnd is { } endsAt && endsAt > 0 && endsAt < 4_000_000_000_000)
                Explain(panel, "Access ends " + DateTimeOffset.FromUnixTimeMilliseconds(endsAt).ToLocalTime().ToString("d") + ".");
            if (status.TestMode == true && status.Enabled) Explain(panel, "Payment testing · No real charges");
            if (status.HasSubscription && !status.CanChangePlan)
                Explain(panel, "Use Manage subscription to review payment or scheduled changes before choosing another plan.");
            if (status.HasCustomer)
            {
                var manage = ui.TaskButton("Manage subscription", () => OpenBilling(null), "credit-card-01");
                manage.IsEnabled = configured;
                panel.Children.Add(manage);
            }
            // Creator access returns early with a welcome card, so no plan prices and no creator
            // code fields are shown.
            if (status.Status == "creator_access")
            {
                var welcome = Ui.Column();
                welcome.Children.Add(ui.Heading("Welcome to ValtaFen Pro", 22, true));
                Explain(welcome, "Creator access is active on this account.");
                panel.Children.Add(GuideCard(welcome, Ui.Gap(18), 12));
                return panel;
            }
            var cadence = Ui.Wrap();
            cadence.Children.Add(Button("Monthly", () => { annual = false; Render(); }, null, !annual));
            // The savings badge shows the largest yearly discount across plans. For each yearly
            // price with a monthly price of the same plan and currency, the discount is 1 - year /
            // (12 × month), rounded to a percent and clamped to 0..100. A yearly amount of 10,000
            // against a monthly 1,000 gives 1 - 10,000 / 12,000 ≈ 0.167, or 17%. With no yearly
            // prices, DefaultIfEmpty makes the maximum 0 and the badge is left off.
            var savings = status.Prices.Where(price => price.Interval == "year")
                .Select(year =>
                {
                    var month = status.Prices.FirstOrDefault(price => price.Plan == year.Plan && price.Interval == "month" && price.Currency == year.Currency);
                    return month is { Amount: > 0 } && year.Amount > 0
                        ? Math.Clamp((int)Math.Round((1 - year.Amount / (12.0 * month.Amount)) * 100), 0, 100) : 0;
                }).DefaultIfEmpty().Max();
            cadence.Children.Add(Button(annual && savings > 0 ? $"Annual · Save up to {savings}%" : "Annual",
                () => { annual = true; Render(); }, null, annual));
            panel.Children.Add(cadence);
            var prices = Ui.Wrap();
            // A price is shown only if it matches the chosen cadence, is in usd, lies within
            // 0..1,000,000 and belongs to the pro or privacy plan; at most two cards are built.
            bool display(BillingPrice price) => price.Interval == (annual ? "year" : "month") && price.Currency == "usd"
                && price.Amount is >= 0 and <= 1_000_000 && (price.Plan is "pro" or "privacy");
            foreach (var price in status.Prices.Where(display).Take(2))
            {
                var card = Ui.Column();
                card.Children.Add(ui.Heading(price.Plan == "pro" ? "Pro" : "Pro + Screen-sharing privacy", 19, true));
                var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                // Amounts are divided by 100 to get dollars, and annual amounts also by 12 for the
                // monthly figure, so 12,000 shows as $10.00 / month and $120.00 billed yearly. The
                // en-US culture fixes the currency format whatever the app language.
                card.Children.Add(ui.Heading((price.Amount / (annual ? 1200m : 100m)).ToString("C", culture) + " / month", 27, false));
                if (annual) Explain(card, (price.Amount / 100m).ToString("C", culture) + " billed yearly");
                Explain(card, price.Plan == "pro" ? "Live answers, interview notes and multilingual assistance." : "Includes Pro and the screen-sharing privacy plan.");
                foreach (var feature in new[] { "Live answers", "Interview notes", "Custom modes", "Multilingual" })
                    card.Children.Add(ui.Text("✓  " + ui.T(feature), 12, true, false));
                // A card is the current plan only when a subscription exists and the card's price
                // ID equals the current choice.
                bool selected = status.HasSubscription && price.ID == status.CurrentChoice;
                var choose = ui.TaskButton(selected ? "Current plan" : status.HasSubscription ? "Change plan" : "Upgrade",
                    () => OpenBilling(price.ID), null, true);
                choose.Margin = new(0, 13, 0, 3);
                // A plan can be chosen when it is not current and billing is configured, provided
                // there is either no subscription yet or the plan can be changed.
                choose.IsEnabled = !selected && configured && (!status.HasSubscription || status.CanChangePlan);
                card.Children.Add(choose);
                prices.Children.Add(new System.Windows.Controls.Border
                {
                    Background = Ui.Color("Panel"), BorderBrush = Ui.Color("Border"),
                    BorderThickness = new(1), CornerRadius = new(10), Padding = Ui.Gap(15),
                    Margin = new(0, 4, 12, 12), Width = 255, Child = card
                });
            }
            panel.Children.Add(prices);
        }
        panel.Children.Add(ui.Heading("Creator access", 19, true));
        var code = ui.Field(panel, "Creator referral code", desktop.PreviewReferral ?? "", 40);
        panel.Children.Add(ui.TaskButton("Apply referral", async () =>
        {
            // Referral codes are trimmed and lower-cased before Links.IsReferral checks them.
            var value = code.Text.Trim().ToLowerInvariant();
            if (!Links.IsReferral(value)) throw new UserError("Enter a valid creator code.");
            await model.Accounts.Send<object>(model.Accounts.Require(), "/v1/creator-referral", new { code = value });
            model.Say("Creator referral applied.");
        }));
        var invitation = ui.Field(panel, "Creator invitation", "", 100);
        var terms = ui.Check(panel, "I accept the creator invitation terms.", false);
        panel.Children.Add(Button("View creator terms", () => Desktop.OpenPublic("/creator-terms.html")));
        panel.Children.Add(ui.TaskButton("Redeem invitation", async () =>
        {
            // Redeeming needs both a non-blank invitation and the ticked terms box. After the
            // server call, usage and billing are refreshed for the same scope.
            if (terms.IsChecked != true || string.IsNullOrWhiteSpace(invitation.Text))
                throw new UserError("Enter an invitation and accept the creator terms.");
            var scope = model.Accounts.Require();
            await model.Accounts.Send<object>(scope, "/v1/creator-invites/redeem", new { code = invitation.Text.Trim(), accepted = true });
            model.Say("Creator access applied.");
            await model.RefreshUsage(scope);
            await RefreshBilling();
        }));
        return panel;
    }

    /// <summary>
    /// billingOpened blocks a second billing hand-off while one is in progress. Manage subscription
    /// passes null, and the plan cards pass a price ID.
    /// </summary>
    private async Task OpenBilling(string? choice)
    {
        if (billingOpened) return;
        billingOpened = true;
        try { await desktop.Billing(model.Accounts.Require(), choice); }
        finally { billingOpened = false; }
    }

    /// <summary>
    /// Runs an option change and reports any exception instead of letting it escape an event
    /// handler.
    /// </summary>
    private void ApplyOption(Action action)
    {
        try { action(); }
        catch (Exception exception) { model.Report(exception); }
    }

    private async Task SignOut()
    {
        if (Confirm("Log out of ValtaFen? This ends the current session and clears this account’s local data.")) await model.SignOut();
    }

    /// <summary>
    /// Opens a modal dialog prefilled with the saved display name, or with the identity name when
    /// none is saved. Save trims and stores the name, and setting DialogResult closes the dialog.
    /// The page is re-rendered only when the dialog closed through Save.
    /// </summary>
    private void UpdateDisplayName()
    {
        var dialog = new System.Windows.Window
        {
            Owner = this, Title = ui.T("Update profile"), Width = 395, Height = 185,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, ResizeMode = System.Windows.ResizeMode.NoResize
        };
        var panel = Ui.Column(); panel.Margin = Ui.Gap(20);
        var name = ui.Field(panel, "Display name", model.Options.DisplayName.Length > 0 ? model.Options.DisplayName : model.Identity?.Name ?? "", 100);
        var save = Button("Save", () =>
        {
            model.SetOptions(model.Options with { DisplayName = name.Text.Trim() });
            dialog.DialogResult = true;
        }, "check", true);
        save.IsDefault = true;
        panel.Children.Add(save);
        dialog.Content = panel;
        if (dialog.ShowDialog() == true) Render();
    }
}
