/*
 * Runs one signed-in workspace: it loads account-scoped settings, drives the live listening
 * lifecycle (start, pause, recover, stop) over an audio capture and a speech stream, merges
 * incoming transcript segments into the current session, and streams assistant answers from the
 * gateway. Speech and audio callbacks are posted back through the dispatcher before they touch
 * state. Most operations capture the current AccountScope first and compare it by reference with
 * Accounts.Scope after each await, so work that ends after a sign-out or account switch leaves the
 * new account alone. The CancellationTokenSource fields listening, answering, review, answerWait
 * and recovery each mark one operation in flight, and their finally blocks clear the field only if
 * it still holds their own source. Changed tells the UI to read the public properties again.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ValtaFen.Core;

namespace ValtaFen.Windows;

sealed class Workspace
{
    /// <summary>
    /// Speech, audio-level and capture-failure callbacks are posted through this dispatcher, so the
    /// state below is changed from its thread.
    /// </summary>
    private readonly Dispatcher dispatcher;
    private readonly Gateway gateway;
    /// <summary>
    /// Device-wide storage for preferences and the gateway origin. Per-account data lives in local
    /// instead.
    /// </summary>
    private readonly Storage machine;
    /// <summary>
    /// Per-account storage, created in ApplyScope from the gateway origin and user ID. It is null
    /// while signed out, and saving methods turn that into a sign-in error.
    /// </summary>
    private Storage? local;
    /// <summary>
    /// Last scope applied. It is compared by reference, so a Changed event for the same scope only
    /// refreshes the UI and does not reset the conversation.
    /// </summary>
    private AccountScope? previous;
    private Session? conversation;
    /// <summary>
    /// Set once a "practice" request is sent. Later typed "answer" prompts are then sent as
    /// practice until the conversation is opened, reset or restarted.
    /// </summary>
    private bool cloudPractice;
    private Speech? speech;
    private AudioCapture? audio;
    /// <summary>
    /// Source of the StartOrResume call in progress. Pause and Stop cancel it while Phase is
    /// Starting, and StartOrResume's catch then rolls back.
    /// </summary>
    private CancellationTokenSource? listening;
    /// <summary>
    /// Non-null exactly while a Request stream is running. Answering reports this, and a second
    /// Request returns early while it is set.
    /// </summary>
    private CancellationTokenSource? answering;
    /// <summary>
    /// ID of the most recent request. CancelAnswer sends it to the gateway so the server can drop
    /// that stream.
    /// </summary>
    private Guid requestID;
    /// <summary>
    /// True while the running answer came from the quiet-time review. Such answers are cancelled on
    /// pause and when new partial speech arrives, but manual answers are not.
    /// </summary>
    private bool automaticRequest;
    /// <summary>
    /// Partial text of a manual answer whose stream failed midway. ContinueAnswer sends it back so
    /// the model can carry on from where it stopped.
    /// </summary>
    private InterruptedAnswer? interrupted;
    private CancellationTokenSource? review;
    /// <summary>
    /// Session ID and transcript revision behind the last successful review answer. AnswerLatest
    /// uses them to say the answer is already shown when the transcript has not changed.
    /// </summary>
    private Guid? answeredSession;
    private int? answeredRevision;
    /// <summary>
    /// Polling loop of AnswerLatest. While it is set, Receive schedules no automatic review and a
    /// second AnswerLatest returns at once.
    /// </summary>
    private CancellationTokenSource? answerWait;
    /// <summary>
    /// Marks the single RecoverAudio attempt in progress. A second failure while it is set is
    /// ignored.
    /// </summary>
    private CancellationTokenSource? recovery;
    /// <summary>
    /// Count of consecutive reconnect tries, used for the backoff delay. It is reset to 0 after a
    /// successful resume and when assist timing is reset.
    /// </summary>
    private int recoveryAttempts;
    /// <summary>
    /// Seconds allowed per session, taken from entitlements at each start. A value of 0 or less
    /// turns off the limit check in the timer.
    /// </summary>
    private int sessionLimit;
    private readonly DispatcherTimer limitTimer;
    /// <summary>
    /// Milliseconds added to every incoming segment so a resumed stream is placed after the saved
    /// transcript. Example: if the last final segment ends at 61_200, the offset is 61_201, and a
    /// segment reported at 0–1_500 is stored as 61_201–62_701.
    /// </summary>
    private long transcriptOffset;
    /// <summary>
    /// Images used by the last answered request. A typed follow-up with no new attachments sends
    /// these again.
    /// </summary>
    private ImageContext[] followupImages = [];
    /// <summary>
    /// Keyed by reference because Turn is a record: two turns with equal role and text must still
    /// keep separate image lists.
    /// </summary>
    private readonly Dictionary<Turn, ImageContext[]> turnImages = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Automatic-review bookkeeping. ReviewAfterQuiet reads its Count and Earliest, and Request
    /// claims a candidate through it. It is replaced whenever assist timing resets.
    /// </summary>
    private AutomaticSchedule schedule = new();
    /// <summary>
    /// Times in Clock seconds. Negative infinity means nothing has been seen yet, which makes
    /// quiet-time differences infinite.
    /// </summary>
    private double lastActivity = double.NegativeInfinity;
    private double lastSpeech = double.NegativeInfinity;
    private double lastFinal = double.NegativeInfinity;
    /// <summary>
    /// Live time gathered before the current live stretch. liveClock adds the running stretch and
    /// is folded into this by FreezeAudioMeters.
    /// </summary>
    private TimeSpan elapsed;
    /// <summary>
    /// Latest non-final segment per track name. Only one partial per track is kept.
    /// </summary>
    private readonly Dictionary<string, Segment> partial = [];
    private readonly Dictionary<string, double> levels = [];
    private readonly Stopwatch liveClock = new();
    /// <summary>
    /// Images waiting to go with the next request. They expire after 15 minutes.
    /// </summary>
    private readonly List<ImageContext> attachments = [];
    /// <summary>
    /// Preset modes loaded once from Assets/modes.json. DeleteMode refuses any mode whose ID
    /// matches one of these.
    /// </summary>
    private readonly Mode[] defaults;

    /// <summary>
    /// Built-in account defaults. The same values are repeated in ApplyScope for signed-out and
    /// unreadable states.
    /// </summary>
    public AccountPreferences Options { get; private set; } =
        new("general", true, true, true, false, true, 30, .94, false, false, "", "auto", "", false, "dark");

    public Profile Profile { get; private set; } = new("", "", "");
    public List<Mode> Modes { get; private set; } = [];
    public string Status { get; private set; } = "";
    public string Draft { get; private set; } = "";
    /// <summary>
    /// Returns an empty array for turns that carry no images.
    /// </summary>
    public ImageContext[] ImagesFor(Turn turn) => turnImages.GetValueOrDefault(turn) ?? [];

    public Workspace(Dispatcher dispatcher, HttpClient http, Uri api, Uri web, Storage machine)
    {
        this.dispatcher = dispatcher;
        // Every 250 ms, checks whether a live session has reached its limit. Stop moves Phase off
        // Live before its first await, so later ticks do not start a second stop.
        limitTimer = new(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        limitTimer.Tick += (_, _) =>
        {
            if (Phase == Listening.Live && sessionLimit > 0 && Elapsed.TotalSeconds >= sessionLimit)
            {
                _ = FinishAtLimit();
            }
        };
        limitTimer.Start();
        this.machine = machine;
        gateway = new(http, api);
        Accounts = new(gateway, web, machine);
        Billing = new(Accounts);
        // This read is outside the try below, so a missing or invalid presets file throws from the
        // constructor.
        defaults = JsonSerializer.Deserialize<Mode[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "modes.json")), Wire.Json) ?? [];
        // The locale falls back to "en" when no device preferences were saved.
        Preferences = machine.Read<Preferences>("preferences") ?? new("en", false);
        // Subscribes before loading so a scope change raised by Load is applied. The explicit
        // ApplyScope after it then finds the same scope and only refreshes.
        Accounts.Changed += ApplyScope;
        try
        {
            Accounts.Load();
            ApplyScope();
        }
        catch (Exception error) when (error is IOException or CryptographicException or JsonException or UserError)
        {
            Say("Windows could not open your protected ValtaFen data.");
        }
    }

    /// <summary>
    /// Monotonic seconds from Stopwatch, so quiet-time arithmetic does not move with wall-clock
    /// changes.
    /// </summary>
    private static double Clock => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public Capacity? Usage { get; private set; }
    public IdentityProfile? Identity { get; private set; }
    public bool ContextChanged { get; private set; }
    public Listening Phase { get; private set; } = Listening.Idle;
    public TimeSpan Elapsed => elapsed + liveClock.Elapsed;
    public bool Answering => answering is not null;
    /// <summary>
    /// An interrupted answer is offered only while no new request is streaming.
    /// </summary>
    public bool AnswerInterrupted => interrupted != null && !Answering;

    /// <summary>
    /// While streaming, shows the draft. Otherwise it shows the interrupted partial, then the last
    /// assistant turn, then an empty string.
    /// </summary>
    public string AnswerText => string.IsNullOrEmpty(Draft)
        ? interrupted?.Text ?? Turns.LastOrDefault(turn => turn.Role == "assistant")?.Text ?? ""
        : Draft;

    public double Level(string track) => levels.GetValueOrDefault(track);
    public bool Working => Phase is Listening.Starting or Listening.Pausing or Listening.Stopping;
    public bool NeedsUpgrade { get; private set; }
    public bool PrivacyRequested { get; private set; }
    public Uri GatewayOrigin => gateway.Origin;

    /// <summary>
    /// Refused while signed in or mid-login, because local storage is keyed by the gateway origin.
    /// The saved value is not applied to the existing gateway, which is built once in the
    /// constructor.
    /// </summary>
    public void SaveGatewayOrigin(string text)
    {
        if (Accounts.Scope is not null || Accounts.LoginPending)
        {
            throw new UserError("Sign out or cancel sign-in before changing the gateway.");
        }
        var url = Links.GatewayOrigin(text.Trim())
            ?? throw new UserError("Enter an HTTPS gateway origin without a path.");
        machine.Write("gateway-origin", url.AbsoluteUri);
        Say("Gateway saved. Quit and reopen ValtaFen to use it.");
    }

    public Accounts Accounts { get; }
    public Billing Billing { get; }
    public Preferences Preferences { get; private set; }

    /// <summary>
    /// An empty account output language falls back to the device locale.
    /// </summary>
    public string ResponseLanguage => string.IsNullOrEmpty(Options.OutputLanguage)
        ? Preferences.Locale : Options.OutputLanguage;

    public Mode[] Presets => defaults;
    public IReadOnlyList<ImageContext> Images => attachments;

    /// <summary>
    /// Pending attachments, the interrupted or follow-up images, and all per-turn images.
    /// Duplicates by ContextID keep the first one found in that order.
    /// </summary>
    public IEnumerable<ImageContext> PreviewableImages => attachments
        .Concat(interrupted?.Images ?? followupImages)
        .Concat(turnImages.Values.SelectMany(items => items))
        .DistinctBy(image => image.ContextID);

    public IReadOnlyList<Turn> Turns => conversation?.Turns ?? [];

    /// <summary>
    /// Final segments and current partials, merged and ordered by start time.
    /// </summary>
    public IEnumerable<Segment> Transcript => (conversation?.Final() ?? [])
        .Concat(partial.Values)
        .OrderBy(s => s.StartMS);

    public event Action? Changed;
    public event Action? AccountChanged;

    /// <summary>
    /// Applies the current account scope. When it is the same object as last time, it only
    /// refreshes; otherwise it tears down the conversation and reloads every per-account value.
    /// </summary>
    private void ApplyScope()
    {
        var scope = Accounts.Scope;
        if (ReferenceEquals(previous, scope))
        {
            Update();
            return;
        }
        previous = scope;
        // Cancels answers, reviews, listening, audio and speech first, so nothing from the
        // previous account keeps writing into the new state.
        ResetConversation();
        PrivacyRequested = false;
        // Storage is keyed by gateway origin and user ID, so the same user on another gateway gets
        // separate data.
        local = scope is null ? null : Storage.ForAccount(gateway.Origin, scope.UserID);
        Status = "";
        NeedsUpgrade = false;
        Identity = null;
        Usage = null;
        // Resets to defaults before reading, so a failed read below leaves defaults rather than
        // the previous account's values.
        Options = new("general", true, true, true, false, true, 30, .94, false, false, "", "auto", "", false, "dark");
        Profile = new("", "", "");
        Modes = [];
        if (local is not null)
        {
            try
            {
                Options = local.Read<AccountPreferences>("options")
                    ?? new("general", true, true, true, false, true, 30, .94, false, false, "", "auto", "", false, "dark");
                Profile = local.Read<Profile>("profile") ?? new("", "", "");
                Modes = local.Read<List<Mode>>("modes") ?? [];
                local.History(Options.Retention);
            }
            catch (Exception error) when (error is IOException or CryptographicException or JsonException or UserError)
            {
                // A read failure keeps whatever loaded before it and the defaults for the rest.
                Status = "Some protected local data could not be opened.";
            }
        }
        // With no saved modes, or after a failed read, the presets are copied with their Files
        // emptied.
        if (Modes.Count == 0)
        {
            Modes = defaults.Select(mode => mode with { Files = [] }).ToList();
        }
        Update();
        AccountChanged?.Invoke();
        if (scope is not null)
        {
            // Not awaited. RefreshIdentity reports its own errors and stays silent when the scope
            // has changed in the meantime.
            _ = RefreshIdentity(scope);
        }
    }

    public void Say(string message)
    {
        Status = message;
        NeedsUpgrade = false;
        Update();
    }

    private void Update() => Changed?.Invoke();

    /// <summary>
    /// Turns an exception into a status line. Cancellations are ignored, UserError shows its own
    /// message, and other types map to generic wording.
    /// </summary>
    public void Report(Exception error)
    {
        if (error is OperationCanceledException)
        {
            return;
        }
        Status = error is UserError userError
            ? userError.Message
            : error is HttpRequestException or WebSocketException
                ? "Check your Internet connection and try again."
                : error is UnauthorizedAccessException or IOException or CryptographicException
                    ? "Windows could not access the requested file or protected data."
                    : "ValtaFen could not complete that action. Try again.";
        // The upgrade prompt appears only for UserErrors with one of these quota codes. Example:
        // Code "quota_reached" sets it, while a network error clears it.
        NeedsUpgrade = error is UserError quota && quota.Code is "upgrade_required" or "quota"
            or "quota_reached" or "quota_exhausted" or "insufficient_quota";
        Update();
    }

    /// <summary>
    /// Loads the account identity, rejects a response for a different user ID, and then refreshes
    /// usage.
    /// </summary>
    public async Task RefreshIdentity(AccountScope scope)
    {
        try
        {
            var identity = await Accounts.Send<Core.Identity>(scope, "/v1/me");
            if (identity.UserID != scope.UserID)
            {
                // Guards against showing another account's profile under this sign-in.
                throw new UserError("The returned account does not match your sign-in.");
            }
            Identity = identity.Profile;
            Update();
            await RefreshUsage(scope);
        }
        catch (Exception error) when (!ReferenceEquals(scope, Accounts.Scope))
        {
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    public async Task RefreshUsage(AccountScope scope)
    {
        // Has no catch of its own. When called from RefreshIdentity, failures are reported there.
        Usage = await Accounts.Send<Capacity>(scope, "/v1/entitlements");
        Update();
    }

    public void SetPreferences(Preferences value)
    {
        machine.Write("preferences", value);
        Preferences = value;
        Update();
    }

    /// <summary>
    /// Saves account options to local storage.
    /// </summary>
    public void SetOptions(AccountPreferences value)
    {
        if (local is null)
        {
            throw new UserError("Sign in to save your settings.");
        }
        // Audio sources may change only while Idle, so Paused also refuses, because the open
        // speech stream was started with the old track list.
        if (Phase != Listening.Idle
            && (Options.ComputerAudio != value.ComputerAudio || Options.Microphone != value.Microphone))
        {
            throw new UserError("End the session before changing audio sources.");
        }
        local.Write("options", value);
        Options = value;
        Update();
    }

    public void SaveProfile(Profile value)
    {
        if (local is null)
        {
            throw new UserError("Sign in to save your interview profile.");
        }
        local.Write("profile", value);
        Profile = value;
        Say("Profile saved on this device.");
    }

    /// <summary>
    /// Makes a mode active and moves it to the front of the recent list, keeping at most 4 entries.
    /// Example: recent [a,b,c,d] with c activated becomes [c,a,b,d], and e activated becomes
    /// [e,a,b,c]. Unknown IDs are ignored.
    /// </summary>
    public void ActivateMode(string id)
    {
        if (!Modes.Any(mode => mode.ID == id))
        {
            return;
        }
        var recent = (Options.RecentModes ?? [])
            .Where(mode => mode != id)
            .Prepend(id)
            .Take(4)
            .ToArray();
        SetOptions(Options with { ActiveMode = id, RecentModes = recent });
    }

    /// <summary>
    /// Replaces a mode with the same ID in its old position, or appends a new one. Example: saving
    /// b into [a,b,c] keeps it second, while saving d gives [a,b,c,d].
    /// </summary>
    public void SaveMode(Mode mode)
    {
        if (local is null)
        {
            throw new UserError("Sign in to save modes.");
        }
        var modes = Modes.Where(existing => existing.ID != mode.ID).ToList();
        var index = Modes.FindIndex(existing => existing.ID == mode.ID);
        modes.Insert(index >= 0 ? index : modes.Count, mode);
        local.Write("modes", modes);
        Modes = modes;
        Say("Mode saved on this device.");
    }

    /// <summary>
    /// Presets and signed-out calls are silently ignored. If the deleted mode is active, "general"
    /// becomes active first.
    /// </summary>
    public void DeleteMode(Mode mode)
    {
        if (local is null || defaults.Any(item => item.ID == mode.ID))
        {
            return;
        }
        if (Options.ActiveMode == mode.ID)
        {
            SetOptions(Options with { ActiveMode = "general" });
        }
        var modes = Modes.Where(item => item.ID != mode.ID).ToList();
        local.Write("modes", modes);
        Modes = modes;
        Update();
    }

    public void RequestPrivacy(bool enabled)
    {
        PrivacyRequested = enabled;
        Update();
    }

    /// <summary>
    /// Empty when signed out. Otherwise the stored sessions within the retention setting.
    /// </summary>
    public Session[] History() => local?.History(Options.Retention) ?? [];

    /// <summary>
    /// Loads a saved session as the current conversation. It is refused unless Idle, so a live
    /// stream is never swapped out.
    /// </summary>
    public void Open(Session session)
    {
        if (Phase != Listening.Idle)
        {
            throw new UserError("End the current session before opening another.");
        }
        CancelAnswer();
        cloudPractice = false;
        ResetAssistTiming();
        conversation = session;
        attachments.Clear();
        partial.Clear();
        Draft = "";
        interrupted = null;
        followupImages = [];
        turnImages.Clear();
        // Lets the UI notice a new context until ContextSeen clears the flag.
        ContextChanged = true;
        Update();
    }

    public void NewChat()
    {
        if (Phase != Listening.Idle)
        {
            throw new UserError("End the current session before starting a new chat.");
        }
        ResetConversation();
        Update();
    }

    /// <summary>
    /// Tears down every per-conversation resource and returns Phase to Idle. It raises no Changed
    /// event itself.
    /// </summary>
    private void ResetConversation()
    {
        CancelAnswer();
        ResetAssistTiming();
        listening?.Cancel();
        listening = null;
        audio?.Dispose();
        audio = null;
        speech?.Abort();
        speech = null;
        conversation = null;
        cloudPractice = false;
        partial.Clear();
        attachments.Clear();
        interrupted = null;
        followupImages = [];
        turnImages.Clear();
        Draft = "";
        elapsed = TimeSpan.Zero;
        liveClock.Reset();
        levels.Clear();
        Phase = Listening.Idle;
        ContextChanged = true;
    }

    public void ContextSeen() => ContextChanged = false;

    /// <summary>
    /// Adds images all at once or not at all. Pending plus new images must be 20 or fewer, and
    /// their PNG bytes must total 23,000,000 or less.
    /// </summary>
    public void AddImages(params IEnumerable<ImageContext> value)
    {
        var items = value.ToArray();
        // Summed as long so large totals cannot overflow int.
        var turnBytes = attachments.Concat(items).Sum(i => (long)i.Png.Length);
        if (attachments.Count + items.Length > 20 || turnBytes > 23_000_000)
        {
            throw new UserError("Attach up to 20 images within the total upload limit.");
        }
        attachments.AddRange(items);
        Update();
    }

    public void RemoveImage(Guid id)
    {
        attachments.RemoveAll(item => item.ContextID == id);
        Update();
    }

    /// <summary>
    /// Drops answered, follow-up and interrupted images older than 24 hours, and pending
    /// attachments 15 minutes or older. Only removing pending attachments raises Changed.
    /// </summary>
    public void ExpireImages()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var turn in turnImages.Keys.ToArray())
        {
            var images = turnImages[turn]
                .Where(image => image.CapturedAt > now.AddHours(-24))
                .ToArray();
            if (images.Length == 0)
            {
                turnImages.Remove(turn);
            }
            else
            {
                turnImages[turn] = images;
            }
        }
        followupImages = followupImages
            .Where(image => image.CapturedAt > now.AddHours(-24))
            .ToArray();
        interrupted = interrupted is { } answer
            ? answer with
            {
                Images = answer.Images
                    .Where(image => image.CapturedAt > now.AddHours(-24))
                    .ToArray()
            } : null;
        var removedAttachments = attachments.RemoveAll(
            image => image.CapturedAt <= now.AddMinutes(-15));
        if (removedAttachments > 0)
        {
            Update();
        }
    }

    /// <summary>
    /// Track names in a fixed order, microphone then system, for the sources turned on.
    /// </summary>
    private string[] Tracks() => new[]
    {
        Options.Microphone ? "microphone" : "",
        Options.ComputerAudio ? "system" : ""
    }.Where(value => value.Length > 0).ToArray();

    /// <summary>
    /// Checks the selected sources without a cancellation token. It throws when none is selected.
    /// </summary>
    public Task TestAudio()
    {
        var tracks = Tracks();
        if (tracks.Length == 0)
        {
            throw new UserError("Select at least one audio source.");
        }
        return AudioCapture.Check(tracks, default, 1050);
    }

    /// <summary>
    /// Clears everything that schedules or dedupes review answers, so the next session starts
    /// without earlier claims or quiet-time state.
    /// </summary>
    private void ResetAssistTiming()
    {
        CancelReview();
        answerWait?.Cancel();
        recovery?.Cancel();
        schedule = new();
        answeredSession = null;
        answeredRevision = null;
        recoveryAttempts = 0;
        lastActivity = lastSpeech = lastFinal = double.NegativeInfinity;
    }

    /// <summary>
    /// Stops the session and shows the limit message only if the same account is still signed in.
    /// </summary>
    private async Task FinishAtLimit()
    {
        var scope = Accounts.Scope;
        try
        {
            await Stop();
            if (ReferenceEquals(scope, Accounts.Scope))
            {
                Say("Session limit reached.");
            }
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Starts a session, or resumes a paused one. In order, it checks audio, entitlements and
    /// limits, creates the server session, then opens or resumes the speech stream, and only then
    /// starts capture.
    /// </summary>
    public async Task StartOrResume(bool continuingSaved = false, bool recovering = false)
    {
        var scope = Accounts.Require();
        // Calls made while Starting, Live, Pausing or Stopping are ignored.
        if (Phase is not Listening.Idle and not Listening.Paused)
        {
            return;
        }
        var tracks = Tracks();
        if (tracks.Length == 0 || !Options.AudioConsent)
        {
            throw new UserError("Set up audio and review consent first.");
        }
        // A manual start cancels pending recovery. Recovery's own call passes recovering so it
        // does not cancel itself.
        if (!recovering)
        {
            recovery?.Cancel();
        }
        // A fresh start after a finalized session begins a new one, unless the caller is
        // continuing a saved session.
        if (!continuingSaved && Phase == Listening.Idle)
        {
            if (conversation is { Finalized: true })
            {
                conversation = null;
                ResetAssistTiming();
            }
        }
        cloudPractice = false;
        var session = conversation ?? (conversation = new());
        if (Phase == Listening.Idle)
        {
            // Starting from Idle continues from the saved duration. Resuming from Paused keeps the
            // elapsed time already counted.
            elapsed = TimeSpan.FromSeconds(Math.Max(0, session.DurationSeconds));
        }
        // Linked to the scope token, so signing out also cancels startup.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        listening = startup;
        Phase = Listening.Starting;
        Say(recovering ? "Restoring audio…" : "Connecting audio…");
        // A still-open stream from a pause is resumed instead of asking for a new ticket.
        var connection = speech;
        try
        {
            await AudioCapture.Check(tracks, startup.Token, 650);
            var entitlements = await Accounts.Send<Capacity>(scope, "/v1/entitlements", ct: startup.Token);
            sessionLimit = entitlements.SessionLimit;
            // Example: with a limit of 3600, a session already at 3600 seconds fails with
            // "session_limit", which RecoverAudio treats as terminal.
            if (sessionLimit > 0 && Elapsed.TotalSeconds >= sessionLimit)
            {
                throw new UserError("Session limit reached. Start a new session to continue.", "session_limit");
            }
            if (entitlements.SecondsLimit <= entitlements.SecondsUsed)
            {
                throw new UserError("Your listening allowance has been used.", "quota_exhausted");
            }
            if (!session.ServerCreated)
            {
                await Accounts.Send<object>(scope, "/v1/sessions", new { id = session.ID }, ct: startup.Token);
                session.ServerCreated = true;
            }
            // Computed on every start or resume. With no final segments it is 0.
            transcriptOffset = session.Final().Select(s => s.EndMS).DefaultIfEmpty(-1).Max() + 1;
            partial.Clear();
            if (connection?.IsOpen is true)
            {
                await connection.Resume(startup.Token);
            }
            else
            {
                var ticket = await Accounts.Send<StreamTicket>(scope, "/v1/live/ticket",
                    new { sessionID = session.ID }, ct: startup.Token);
                // Only a 24 kHz mono 16-bit little-endian PCM stream and a 43-character ticket are
                // accepted.
                if (ticket is not { SampleRate: 24000, Channels: 1, Format: "pcm_s16le" }
                    || ticket.Ticket is not { Length: 43 })
                {
                    throw new UserError("The audio ticket could not be verified.");
                }
                var stream = new Speech(scope.Token);
                connection = speech = stream;
                // Each callback captures this scope, stream and session. Receive and
                // OnSpeechFailure use them to drop events from a replaced stream or another
                // account.
                await stream.Start(gateway.LiveUri, ticket.Ticket, session.ID, tracks,
                    Options.TranscriptionLanguage == "auto"
                        ? null
                        : Options.TranscriptionLanguage.Split('-')[0],
                    item => dispatcher.BeginInvoke(() => Receive(scope, stream, session, item)),
                    error => dispatcher.BeginInvoke(() => OnSpeechFailure(scope, stream, error)),
                    startup.Token);
            }
            // After the awaits, confirms that the account is unchanged and that Pause or Stop did
            // not cancel startup meanwhile.
            Accounts.Verify(scope);
            startup.Token.ThrowIfCancellationRequested();
            // The stream may have closed while awaiting. Capture only starts on an open
            // connection.
            if (connection?.IsOpen is not true)
            {
                throw new UserError("The speech connection closed during startup.",
                    "speech_disconnected");
            }
            audio = new AudioCapture();
            var clock = new Dictionary<string, double>();
            var gate = new MicrophoneGate();
            var echo = new EchoDetector();
            var listeningBoth = tracks.Contains("system") && tracks.Contains("microphone");
            // Runs per packet on the capture side. The running clock for each track is locked
            // because clock and echo state are shared across tracks.
            audio.Start(tracks, (track, packet) =>
            {
                double start;
                lock (clock)
                {
                    start = clock.GetValueOrDefault(track);
                    // At 24,000 samples a second of 2 bytes, 48,000 bytes equal one second.
                    // Example: a 9,600-byte packet moves the track clock forward 0.2 s.
                    clock[track] = start + packet.Length / 48_000.0;
                }
                // Microphone audio goes through the gate, which may hold packets back and release
                // several at once. With both sources captured, it is marked as echo when the echo
                // detector matches it to system audio.
                if (track == "microphone")
                {
                    bool suppress;
                    List<byte[]> release;
                    lock (echo)
                    {
                        echo.Observe(track, packet, start);
                        suppress = listeningBoth
                            && echo.IsEcho(start + packet.Length / 48_000.0);
                        release = gate.Take(packet, start, suppress);
                    }
                    foreach (var item in release)
                    {
                        connection.Add(track, item);
                    }
                }
                else
                {
                    // System audio feeds the echo detector only when the microphone is also
                    // captured. It is always sent on unchanged.
                    if (listeningBoth)
                    {
                        lock (echo)
                        {
                            echo.Observe(track, packet, start);
                        }
                    }
                    connection.Add(track, packet);
                }
                var level = AudioCapture.Level(packet);
                // Meter updates are posted to the dispatcher and dropped unless this connection is
                // still current and Live. A level of 0.12 or more counts as speech for the answer
                // timing.
                dispatcher.BeginInvoke(() =>
                {
                    if (ReferenceEquals(speech, connection) && Phase == Listening.Live)
                    {
                        levels[track] = level;
                        if (level >= 0.12)
                        {
                            lastActivity = lastSpeech = Clock;
                        }
                    }
                });
            }, track => dispatcher.BeginInvoke(() => RecoverAudio(scope, connection,
                new UserError(track == "system"
                    ? "Computer audio stopped. Check your output device."
                    : "The microphone stopped. Check Windows permissions.",
                    track == "system" ? "output_interrupted" : "microphone_interrupted"),
                preserveStream: true)));
            // Stays true until Stop clears it, so a session saved while live or paused is marked
            // as not ended.
            session.Interrupted = true;
            session.Finalized = false;
            liveClock.Restart();
            Phase = Listening.Live;
            Say("Listening");
        }
        catch
        {
            // Rolls back only if this startup is still the active one and the account is
            // unchanged. A server-known session becomes Paused so it can be resumed; otherwise it
            // returns to Idle.
            if (ReferenceEquals(listening, startup) && ReferenceEquals(scope, Accounts.Scope))
            {
                audio?.Dispose();
                audio = null;
                connection?.Abort();
                speech = null;
                Phase = session.ServerCreated ? Listening.Paused : Listening.Idle;
                Say(Phase == Listening.Paused ? "Paused" : "");
            }
            throw;
        }
        finally
        {
            // Clears the marker only if no newer start has replaced it.
            if (ReferenceEquals(listening, startup))
            {
                listening = null;
            }
        }
    }

    public Task Pause() => PauseCore(true);

    /// <summary>
    /// Pauses a live session. Recovery passes cancelRecovery false so it does not cancel itself,
    /// and serverPausing is passed through to the stream.
    /// </summary>
    private async Task PauseCore(
        bool cancelRecovery,
        bool serverPausing = false)
    {
        if (cancelRecovery)
        {
            recovery?.Cancel();
            answerWait?.Cancel();
        }
        // During startup, pausing only cancels it. StartOrResume's catch then sets the phase.
        if (Phase == Listening.Starting)
        {
            listening?.Cancel();
            return;
        }
        if (Phase != Listening.Live)
        {
            return;
        }
        var scope = Accounts.Require();
        Phase = Listening.Pausing;
        FreezeAudioMeters();
        Say("Pausing…");
        CancelReview();
        // Automatic answers are cancelled on pause. A manual answer keeps streaming.
        if (automaticRequest)
        {
            CancelAnswer();
        }
        audio?.Dispose();
        audio = null;
        var stream = speech;
        if (stream != null)
        {
            try
            {
                // On the listed failures the stream is dropped. The next resume then sees no open
                // connection and asks for a new ticket.
                await stream.Pause(serverPausing);
            }
            catch (Exception error) when (error is
                UserError or OperationCanceledException or WebSocketException or ObjectDisposedException)
            {
                stream.Abort();
                if (ReferenceEquals(speech, stream))
                {
                    speech = null;
                }
            }
        }
        // If the account changed while pausing, this session is not marked paused or saved.
        if (!ReferenceEquals(scope, Accounts.Scope))
        {
            return;
        }
        partial.Clear();
        Phase = Listening.Paused;
        Persist();
        Say("Paused");
    }

    /// <summary>
    /// Starts recovery only for the current stream of the current account while Live.
    /// </summary>
    private void OnSpeechFailure(
        AccountScope scope,
        Speech connection,
        UserError error)
    {
        if (!ReferenceEquals(scope, Accounts.Scope)
            || !ReferenceEquals(speech, connection)
            || Phase is not (Listening.Live or Listening.Pausing or Listening.Stopping))
        {
            return;
        }
        if (Phase != Listening.Live)
        {
            return;
        }
        _ = RecoverAudio(scope, connection, error, false);
    }

    /// <summary>
    /// Pauses and then reconnects with exponential backoff until a resume succeeds, a terminal code
    /// arrives, or the attempt is cancelled. Only one recovery runs at a time.
    /// </summary>
    private async Task RecoverAudio(
        AccountScope scope,
        Speech stream,
        UserError error,
        bool preserveStream,
        bool serverPausing = false)
    {
        if (!ReferenceEquals(scope, Accounts.Scope)
            || !ReferenceEquals(speech, stream)
            || Phase != Listening.Live
            || recovery is not null)
        {
            return;
        }
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        recovery = attempt;
        try
        {
            // Without preserveStream the failed stream is closed, so the resume opens a fresh
            // connection.
            if (!preserveStream)
            {
                stream.Abort();
                speech = null;
            }
            await PauseCore(false, serverPausing);
            if (error.Code == "session_limit")
            {
                await FinishAtLimit();
                return;
            }
            var retry = !Terminal(error.Code);
            while (retry && Phase == Listening.Paused)
            {
                recoveryAttempts++;
                Say("Restoring audio…");
                // Waits 2^(attempt−1) seconds, capped at 30. Attempts 1 to 5 wait 1, 2, 4, 8 and
                // 16 s, and attempt 6 onward waits 30 s.
                var delay = Math.Min(
                    30,
                    Math.Pow(2, Math.Min(recoveryAttempts - 1, 5)));
                await Task.Delay(
                    TimeSpan.FromSeconds(delay),
                    attempt.Token);
                // A manual resume or stop during the delay ends recovery.
                if (Phase != Listening.Paused)
                {
                    return;
                }
                try
                {
                    await StartOrResume(false, true);
                    recoveryAttempts = 0;
                    return;
                }
                catch (OperationCanceledException)
                    when (attempt.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception reconnect) when (reconnect is UserError
                    or HttpRequestException or WebSocketException or OperationCanceledException)
                {
                    if (reconnect is UserError terminal && Terminal(terminal.Code))
                    {
                        if (terminal.Code == "session_limit")
                        {
                            await FinishAtLimit();
                            return;
                        }
                        Report(terminal);
                        return;
                    }
                }
            }
            // Reached when the error was terminal or the phase left Paused. The original failure
            // is shown unless recovery was cancelled.
            if (!attempt.IsCancellationRequested)
            {
                Report(error);
            }
        }
        catch (OperationCanceledException)
            when (attempt.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            if (ReferenceEquals(scope, Accounts.Scope))
            {
                Report(failure);
            }
        }
        finally
        {
            if (ReferenceEquals(recovery, attempt))
            {
                recovery = null;
            }
        }
    }

    /// <summary>
    /// Error codes for which reconnecting cannot help, so recovery stops instead of retrying.
    /// </summary>
    private static bool Terminal(string code) => code is
        "session_limit"
        or "quota_reached"
        or "session_revoked"
        or "quota_exhausted"
        or "quota"
        or "upgrade_required"
        or "preview_access"
        or "creator_paused"
        or "invalid_ticket"
        or "account_not_verified"
        or "live_check_unavailable"
        or "audio_preview_disabled"
        or "provider_not_configured";

    /// <summary>
    /// Ends the session: it stops capture and the stream, finalizes locally, then finalizes on the
    /// server and saves again.
    /// </summary>
    public async Task Stop()
    {
        recovery?.Cancel();
        answerWait?.Cancel();
        // During startup, stopping only cancels it, as in PauseCore.
        if (Phase == Listening.Starting)
        {
            listening?.Cancel();
            return;
        }
        if (Phase is Listening.Idle or Listening.Pausing or Listening.Stopping)
        {
            return;
        }
        var scope = Accounts.Require();
        var session = conversation!;
        CancelReview();
        // Set before any await, so the limit timer and repeated calls see a non-Live phase and
        // return.
        Phase = Listening.Stopping;
        FreezeAudioMeters();
        CancelAnswer();
        interrupted = null;
        followupImages = [];
        turnImages.Clear();
        attachments.Clear();
        Say("Ending session…");
        audio?.Dispose();
        audio = null;
        if (speech is Speech stream)
        {
            // Awaited so final segments delivered before the stream closes can still be received.
            await stream.Stop();
        }
        if (!ReferenceEquals(scope, Accounts.Scope))
        {
            return;
        }
        speech = null;
        partial.Clear();
        // Marked finalized and saved locally before the server call. PersistSafely reports save
        // errors without skipping the finalize request.
        session.Interrupted = false;
        session.Finalized = true;
        Phase = Listening.Idle;
        PersistSafely();
        try
        {
            // Sessions the server never created are only finalized locally.
            if (session.ServerCreated)
            {
                await Accounts.Send<object>(scope, $"/v1/sessions/{session.ID}/finalize", new { });
            }
            session.Finalized = true;
            if (ReferenceEquals(conversation, session))
            {
                Persist();
            }
            Say(Options.SaveHistory
                ? session.Segments.Count > 0
                    ? "Transcript saved. You can generate notes from the library."
                    : "No speech transcribed. Your session contains no retained audio."
                : "Session ended");
        }
        catch (Exception error)
        {
            if (ReferenceEquals(scope, Accounts.Scope))
            {
                Report(error);
            }
        }
    }

    /// <summary>
    /// Handles one speech event on the dispatcher. Events from an old stream, session or account
    /// are dropped.
    /// </summary>
    private void Receive(AccountScope scope, Speech stream, Session session, JsonElement item)
    {
        if (!ReferenceEquals(scope, Accounts.Scope)
            || !ReferenceEquals(speech, stream)
            || !ReferenceEquals(conversation, session))
        {
            return;
        }
        var type = Wire.Text(item, "type");
        // A server-side gap or pause triggers recovery that keeps the stream and tells the pause
        // it came from the server.
        if (type is "gap" or "paused")
        {
            if (Phase == Listening.Live)
            {
                _ = RecoverAudio(scope, stream, new UserError(
                    "Reconnecting audio…", "speech_unavailable"), true, true);
            }
            return;
        }
        if (type != "transcript"
            || !item.TryGetProperty("segment", out var raw))
        {
            return;
        }
        try
        {
            var decoded = JsonSerializer.Deserialize<Segment>(raw, Wire.Json);
            // Drops malformed segments: unknown tracks, text over 10,000 characters, negative or
            // reversed times, an end past 24 hours (86,400,000 ms) or a negative revision. The
            // check runs before the offset is added.
            if (decoded is null
                || decoded.ID == Guid.Empty
                || decoded.Track is not ("system" or "microphone")
                || decoded.Text is null || decoded.Text.Length > 10_000
                || decoded.StartMS < 0 || decoded.EndMS < decoded.StartMS
                || decoded.EndMS > 86_400_000
                || decoded.Revision < 0)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(decoded.Text))
            {
                lastActivity = Clock;
            }
            var segment = decoded with
            {
                StartMS = decoded.StartMS + transcriptOffset,
                EndMS = decoded.EndMS + transcriptOffset
            };
            // A stored segment changes only when a final with a higher revision arrives. Partials
            // for an already-final segment are ignored.
            var existing = session.Segments.FindIndex(item => item.ID == segment.ID);
            if (existing >= 0
                && (!segment.Final || session.Segments[existing].Revision >= segment.Revision))
            {
                return;
            }
            // An older revision of the partial currently shown for this track is ignored.
            if (partial.TryGetValue(segment.Track, out var current)
                && current.ID == segment.ID && current.Revision > segment.Revision)
            {
                return;
            }
            if (segment.Final)
            {
                // The partial is removed only when it is the same segment, so a newer partial on
                // the track stays.
                if (partial.GetValueOrDefault(segment.Track)?.ID == segment.ID)
                {
                    partial.Remove(segment.Track);
                }
                if (existing >= 0)
                {
                    session.Segments[existing] = segment;
                }
                else if (session.Segments.Count < 3000)
                {
                    session.Segments.Add(segment);
                }
                else
                {
                    _ = Pause();
                    Say("This transcript reached its session limit. Start a new session to continue.");
                    return;
                }
                // Every final change bumps the revision, which automatic answers, notes and
                // editing use to detect a changed transcript.
                session.Revision++;
                lastFinal = Clock;
                // The first non-blank final segment gives an untitled session its title.
                if (session.Title.Length == 0 && segment.Text.Trim().Length != 0)
                {
                    session.Title = Wire.Bound(segment.Text.Trim(), 100);
                }
                PersistSafely();
            }
            else
            {
                partial[segment.Track] = segment;
            }
            Update();
            // New speech cancels any pending quiet-time review. A partial also cancels an
            // automatic answer, since the speaker is still talking, and a final starts a new quiet
            // wait.
            if (Phase == Listening.Live && Options.Automatic && answerWait is null)
            {
                CancelReview();
                if (automaticRequest && !segment.Final)
                {
                    CancelAnswer();
                }
                if (segment.Final)
                {
                    _ = ReviewAfterQuiet(scope, session);
                }
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Folds the running live time into elapsed, clears the meters, and writes the total to the
    /// session.
    /// </summary>
    private void FreezeAudioMeters()
    {
        elapsed += liveClock.Elapsed;
        liveClock.Reset();
        levels.Clear();
        if (conversation is not null)
        {
            conversation.DurationSeconds = elapsed.TotalSeconds;
        }
    }

    /// <summary>
    /// Saves only when history is kept and the session has segments or turns, so empty sessions are
    /// never written.
    /// </summary>
    private void Persist()
    {
        if (conversation is { } session && Options.SaveHistory
            && (session.Segments.Count > 0 || session.Turns.Count > 0))
        {
            if (Phase == Listening.Live)
            {
                session.DurationSeconds = Elapsed.TotalSeconds;
            }
            local?.Save(session);
        }
    }

    private void PersistSafely()
    {
        try
        {
            Persist();
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Builds the request context from the active mode (none for "general"), profile, transcript
    /// window and up to 12 recent turns.
    /// </summary>
    private object Context(
        string action,
        string prompt,
        Session session,
        List<Segment> segments,
        bool transcriptOnly,
        ImageContext[] images,
        InterruptedAnswer? paused)
    {
        var mode = Modes.FirstOrDefault(item => item.ID == Options.ActiveMode && item.ID != "general");
        IEnumerable<Turn> conversation = session.Turns;
        if (paused != null)
        {
            // Adds the interrupted exchange so a continuation sees what was already written.
            conversation = conversation.Concat(paused.ContextTurns());
        }
        // Assistant turns keep their last 8000 characters via Wire.Tail; user turns are limited to
        // 4000 via Wire.Bound.
        var turns = conversation.TakeLast(12).Select(turn => turn with
        {
            Text = turn.Role == "assistant" ? Wire.Tail(turn.Text, 8000) : Wire.Bound(turn.Text, 4000)
        }).ToArray();
        return new
        {
            outputLanguage = ResponseLanguage,
            action,
            question = prompt,
            profile = Profile,
            transcript = segments,
            modeContext = mode?.Context(),
            conversation = transcriptOnly || turns.Length == 0 ? null : turns,
            images = images.Length == 0 ? null : images
        };
    }

    /// <summary>
    /// Waits for quiet after a final segment and then asks for an automatic answer. Each pass
    /// recomputes the target, because new activity moves lastActivity.
    /// </summary>
    private async Task ReviewAfterQuiet(AccountScope scope, Session session)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        review = wait;
        try
        {
            while (schedule.Count < AutomaticSchedule.MaximumChecks)
            {
                var calculated = Math.Max(
                    lastActivity + AutomaticSchedule.QuietSeconds,
                    schedule.Earliest);
                // Gives up when the target is more than 20 s after the last activity, or when 20 s
                // of quiet have already passed. Example: lastActivity 100 with Earliest 125 gives
                // a gap of 25, so no answer.
                if (calculated - lastActivity > 20
                    || Clock - lastActivity > 20)
                {
                    return;
                }
                var delay = calculated - Clock;
                if (delay <= 0)
                {
                    break;
                }
                // The extra 0.04 s makes sure Clock has passed the target when the loop checks
                // again.
                await Task.Delay(
                    TimeSpan.FromSeconds(delay + .04),
                    wait.Token);
            }
            // Asks only while no partial is pending, so an answer never starts mid-sentence.
            if (!Answering && Phase == Listening.Live && Options.Automatic
                && ReferenceEquals(session, conversation) && partial.Count == 0)
            {
                await Request("", "answer", automatic: true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (ReferenceEquals(scope, Accounts.Scope))
            {
                Report(error);
            }
        }
        finally
        {
            if (ReferenceEquals(review, wait))
            {
                review = null;
            }
        }
    }

    private void CancelReview()
    {
        review?.Cancel();
        review = null;
    }

    /// <summary>
    /// Manual "answer now": polls every 200 ms for up to 15 s until the latest question looks
    /// finished, then sends a review request.
    /// </summary>
    public async Task AnswerLatest()
    {
        if (Answering || answerWait != null || conversation is not { ServerCreated: true } session)
        {
            return;
        }
        var scope = Accounts.Require();
        CancelReview();
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        answerWait = wait;
        try
        {
            var deadline = Clock + 15;
            // If there was activity in the last 1.5 s, it waits at least 0.8 s before the first
            // check.
            var earliest = Clock - lastActivity < 1.5 ? Clock + .8 : Clock;
            Say("Waiting for the question to finish…");
            while (Clock < deadline && ReferenceEquals(conversation, session)
                && Phase is Listening.Starting or Listening.Live or Listening.Paused)
            {
                // Finished means no partials, either no speech since the last final or 3 s without
                // speech, and a candidate question in the requested window.
                if (Clock >= earliest && partial.Count == 0
                    && (lastSpeech <= lastFinal || Clock - lastSpeech >= 3)
                    && Wire.Candidate(session.FinalWithin(AutomaticSchedule.RequestedContextMS), true) is not null)
                {
                    // An unchanged transcript already answered by review is not sent again.
                    if (answeredSession == session.ID && session.Revision == answeredRevision)
                    {
                        Say("The latest answer is already shown below.");
                        return;
                    }
                    await Request(
                        "",
                        "answer",
                        requestedReview: true);
                    return;
                }
                await Task.Delay(200, wait.Token);
            }
            Say("No unanswered question right now.");
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested)
        {
        }
        finally
        {
            if (ReferenceEquals(answerWait, wait))
            {
                answerWait = null;
            }
        }
    }

    /// <summary>
    /// Only runs when an interrupted answer exists, since Request returns otherwise.
    /// </summary>
    public Task ContinueAnswer() => Request(
        "Continue the previous answer exactly where it stopped. Do not repeat its beginning.",
        continuing: true);

    /// <summary>
    /// Streams one assistant answer. The request is either a plain prompt to /v1/assist or a
    /// transcript review to /v1/assist/automatic, which returns a decision.
    /// </summary>
    public async Task Request(
        string prompt,
        string action = "answer",
        bool automatic = false,
        bool continuing = false,
        bool requestedReview = false)
    {
        var scope = Accounts.Require();
        // One request at a time. Automatic answers never replace an interrupted one, and
        // continuing requires one to exist.
        if (Answering
            || (automatic && interrupted is not null)
            || (continuing && interrupted is null))
        {
            return;
        }
        if (action == "practice") cloudPractice = true;
        // In practice mode, typed answer prompts are sent as practice. An empty prompt stays an
        // answer.
        if (cloudPractice && action == "answer" && prompt.Trim().Length > 0)
        {
            action = "practice";
        }
        var session = conversation ??= new();
        var paused = continuing ? interrupted : null;
        // Automatic and continuing requests never take pending attachments.
        var submittedImages = automatic || continuing ? [] : attachments.ToArray();
        // Any attachment past 15 minutes stops the send and removes all expired ones, so the user
        // must attach again.
        if (!automatic && submittedImages.Any(image =>
            image.CapturedAt < DateTimeOffset.UtcNow.AddMinutes(-15)))
        {
            attachments.RemoveAll(image =>
                image.CapturedAt < DateTimeOffset.UtcNow.AddMinutes(-15));
            Say("An image expired. Attach it again before sending.");
            return;
        }
        prompt = Wire.Bound(prompt.Trim(), 4000);
        // An empty manual answer during a server session waits for the question to finish instead
        // of sending now.
        if (action == "answer" && prompt.Length == 0 && submittedImages.Length == 0
            && !automatic
            && !requestedReview
            && session.ServerCreated
            && Phase is Listening.Starting or Listening.Live or Listening.Paused)
        {
            await AnswerLatest();
            return;
        }
        // With nothing typed, no images and no final transcript there is nothing to answer.
        if (action == "answer" && prompt.Length == 0 && submittedImages.Length == 0
            && !session.Segments.Any(segment => segment.Final))
        {
            if (!automatic)
            {
                Say("Ask a question or wait for a completed transcript.");
            }
            return;
        }
        // Review is used for automatic and requested reviews, and for an empty answer on a server
        // session.
        var useReview = requestedReview || automatic ||
            (action == "answer" && prompt.Length == 0 && submittedImages.Length == 0
                && session.ServerCreated);
        // Automatic and requested reviews use their own transcript windows from AutomaticSchedule.
        // Plain prompts send the last 300,000 ms (5 minutes).
        var segments = session.FinalWithin(automatic ? AutomaticSchedule.AutomaticContextMS
            : useReview ? AutomaticSchedule.RequestedContextMS
            : 300_000);
        var candidate = useReview
            ? Wire.Candidate(segments, !automatic)
            : null;
        if (useReview && candidate is null)
        {
            if (!automatic)
            {
                Say("There is no completed question to review yet.");
            }
            return;
        }
        if (!automatic)
        {
            CancelReview();
        }
        if (!automatic && !requestedReview)
        {
            answerWait?.Cancel();
        }
        // An automatic request goes ahead only if the schedule accepts this candidate now.
        // Otherwise it is dropped.
        if (automatic && !schedule.Claim(candidate!, Clock, lastActivity))
        {
            return;
        }
        // Review sends no images. Otherwise it sends new attachments, else the interrupted
        // answer's images, else the last follow-up images, keeping only those under 24 hours old.
        var contextImages = useReview
            ? []
            : submittedImages.Length > 0 ? submittedImages : paused?.Images ?? followupImages;
        contextImages = contextImages
            .Where(image => image.CapturedAt > DateTimeOffset.UtcNow.AddHours(-24))
            .ToArray();
        if (contextImages.Length > 0)
        {
            action = "screens";
        }
        using var request = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        answering = request;
        automaticRequest = automatic;
        // Automatic answers are abandoned if the transcript revision moves while they stream.
        var expectedRevision = session.Revision;
        // When system audio has text, only system segments count as valid sources. Otherwise every
        // segment in the window does.
        var hasSystem = segments.Any(segment => segment.Track == "system"
            && !string.IsNullOrWhiteSpace(segment.Text));
        var spokenSources = segments
            .Where(segment => !hasSystem || segment.Track == "system")
            .Select(segment => segment.ID).ToHashSet();
        var requestID = Guid.NewGuid();
        this.requestID = requestID;
        var context = Context(action, prompt, session, segments, useReview, contextImages, paused);
        object payload = useReview
            ? new
            {
                requestID,
                sessionID = session.ID,
                sourceID = candidate!.ID,
                explicitUserAction = !automatic,
                context
            }
            : new { requestID, context };
        // Continuing starts the draft from the partial text so new deltas are appended to it.
        interrupted = null;
        Draft = paused?.Text ?? "";
        if (!automatic)
        {
            Say("Preparing an answer…");
        }
        var text = paused?.Text ?? "";
        // length counts only this stream's deltas, up to 30,000. text also includes resumed text
        // and may reach 240,000.
        var length = 0;
        var finished = false;
        var question = paused?.Question ?? (prompt.Length == 0
            ? (action == "practice" ? "Practice interview" : "Screen context")
            : prompt);
        try
        {
            var authorization = await Accounts.Access(scope, request.Token);
            var stream = gateway.Stream(
                useReview ? "/v1/assist/automatic" : "/v1/assist",
                payload, authorization, requestID, request.Token);
            await foreach (var item in stream)
            {
                Accounts.Verify(scope);
                request.Token.ThrowIfCancellationRequested();
                // A switched conversation, or a changed transcript for an automatic answer, ends
                // the stream as a cancellation.
                if (!ReferenceEquals(session, conversation)
                    || (automatic && expectedRevision != session.Revision))
                {
                    throw new OperationCanceledException(request.Token);
                }
                switch (Wire.Text(item, "type"))
                {
                    case "delta":
                    {
                        var value = Wire.Text(item, "text");
                        if (length + value.Length > 30_000 || text.Length + value.Length > 240_000)
                        {
                            throw new UserError("The response exceeded the display limit.");
                        }
                        length += value.Length;
                        text += value;
                        break;
                    }
                    // Plain streams finish on "completed". Review streams carry a decision in
                    // "result" on both "preview" and "completed".
                    case "completed" when !useReview:
                        finished = true;
                        break;
                    case "completed":
                    case "preview":
                        if (!item.TryGetProperty("result", out var decision))
                        {
                            throw new UserError("The suggestion was incomplete.");
                        }
                        var suggestion = JsonSerializer.Deserialize<AutomaticDecision>(decision, Wire.Json)
                            ?? throw new UserError("The suggestion was incomplete.");
                        // "wait" clears the answer. "suggest" is accepted only if every cited
                        // source is a valid spoken segment and, for automatic answers, includes
                        // the claimed candidate.
                        if (suggestion.Decision == "wait")
                        {
                            question = "";
                            text = "";
                        }
                        else if (suggestion.Decision == "suggest"
                            && suggestion.SourceIDs is { Length: > 0 }
                            && suggestion.SourceIDs.All(spokenSources.Contains)
                            && (!automatic || suggestion.SourceIDs.Contains(candidate!.ID)))
                        {
                            question = suggestion.Question;
                            text = suggestion.Answer;
                        }
                        // A preview only updates the draft. Only "completed" counts as finished.
                        finished = Wire.Text(item, "type") == "completed";
                        break;
                    case "error":
                        throw new UserError("Response interrupted. Try again.");
                }
                if (useReview && text.Length > 30_000)
                {
                    throw new UserError("The response exceeded the display limit.");
                }
                Draft = text;
                Update();
            }
            if (!finished)
            {
                throw new UserError("Response interrupted. Try again.");
            }
            // An empty result means the review found nothing to answer, and no turns are added.
            if (text.Length == 0)
            {
                if (!automatic)
                {
                    Say("ValtaFen did not find an unanswered question.");
                }
                return;
            }
            if (session.Title.Length == 0)
            {
                session.Title = question.Length == 0 ? "Interview session" : Wire.Bound(question, 100);
            }
            if (useReview)
            {
                answeredSession = session.ID;
                answeredRevision = expectedRevision;
            }
            session.Turns.Add(new("user", question));
            var answer = new Turn("assistant", text);
            session.Turns.Add(answer);
            if (contextImages.Length > 0)
            {
                turnImages[answer] = contextImages;
            }
            // Walks image turns newest first and drops a turn once the running PNG total passes
            // 23,000,000 bytes or it falls outside the last 12 turns. Example: with 15 MB then 10
            // MB from newest to oldest, the older one takes the total to 25 MB and is dropped.
            long retained = 0;
            foreach (var older in turnImages.Keys.Reverse().ToArray())
            {
                retained += turnImages[older].Sum(i => (long)i.Png.Length);
                if (retained > 23_000_000 || !session.Turns.TakeLast(12).Any(item => ReferenceEquals(older, item)))
                {
                    turnImages.Remove(older);
                }
            }
            // Only the newest 400 turns are kept.
            if (session.Turns.Count > 400)
            {
                session.Turns.RemoveRange(0, session.Turns.Count - 400);
            }
            followupImages = contextImages;
            var used = contextImages.Select(image => image.ContextID).ToHashSet();
            // Attachments sent with this answer are no longer pending.
            attachments.RemoveAll(image => used.Contains(image.ContextID));
            Persist();
            Say(Phase == Listening.Live ? "Listening" : "");
        }
        catch (OperationCanceledException)
        {
            if (!request.IsCancellationRequested && ReferenceEquals(scope, Accounts.Scope)
                && (!automatic || session.Revision == expectedRevision))
            {
                RestoreInterrupted("Response timed out. Try again.");
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            if (ReferenceEquals(scope, Accounts.Scope) && !request.IsCancellationRequested)
            {
                RestoreInterrupted(error is UserError user ? user.Message : "Response interrupted. Try again.");
            }
        }
        finally
        {
            // Only the request still recorded as current clears the answering state, so a newer
            // request is not reset.
            if (ReferenceEquals(answering, request))
            {
                answering = null;
                automaticRequest = false;
                Draft = "";
                Update();
            }
        }

        // Keeps a partial only for manual plain requests that produced text. Every other case
        // shows the reason.
        void RestoreInterrupted(string reason)
        {
            if (!automatic && !useReview && !finished && text.Length > 0)
            {
                interrupted = new(question, text, contextImages);
                Say(Phase == Listening.Live ? "Listening" : "");
            }
            else
            {
                Say(reason);
            }
        }
    }


    /// <summary>
    /// Stops the running answer locally at once and tells the gateway separately.
    /// </summary>
    public void CancelAnswer()
    {
        if (answering is null)
        {
            return;
        }
        answering.Cancel();
        answering = null;
        automaticRequest = false;
        Draft = "";
        var scope = Accounts.Scope;
        if (scope is not null && requestID != Guid.Empty)
        {
            _ = NotifyCancel(scope, requestID);
        }
        Update();
    }

    /// <summary>
    /// Best effort: every failure of the cancel call is ignored.
    /// </summary>
    private async Task NotifyCancel(AccountScope scope, Guid id)
    {
        try
        {
            await Accounts.Send<object>(scope, "/v1/assist/" + id, verb: HttpMethod.Delete);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Generates notes for a finished session and writes them only if the transcript revision
    /// matched throughout: before sending, in the response, and in storage.
    /// </summary>
    public async Task MakeNotes(AccountScope scope, Session record)
    {
        if (conversation?.ID == record.ID && Phase != Listening.Idle)
        {
            throw new UserError("End the current session before generating its notes.");
        }
        if (!record.ServerCreated || record.Final().Count == 0)
        {
            throw new UserError("Notes need a completed live transcript.");
        }
        var revision = record.Revision;
        var result = await Accounts.Send<NoteResult>(scope, "/v1/notes",
            new { sessionID = record.ID, transcriptRevision = revision,
                transcript = record.Final(),
                outputLanguage = ResponseLanguage });
        if (record.Revision != revision || result.Notes?.TranscriptRevision != revision
            || result.Status != "completed")
        {
            throw new UserError("The notes did not match the transcript revision.");
        }
        var saved = local?.Load(record.ID);
        // Rejects the notes when the stored copy is missing or was edited while they were
        // generated.
        if (saved is not { Revision: var currentRevision } || currentRevision != revision)
        {
            throw new UserError("The saved interview changed while notes were being generated.");
        }
        saved.ApplyNotes(result.Notes!, revision);
        local!.Save(saved);
        record.Notes = saved.Notes;
        record.UserNotes = saved.UserNotes;
        if (conversation?.ID == record.ID && conversation.Revision == revision)
        {
            conversation.Notes = saved.Notes;
            conversation.UserNotes = saved.UserNotes;
        }
    }

    /// <summary>
    /// Notes are written to the stored copy, limited to 20,000 characters, and then mirrored into
    /// the record and the open conversation.
    /// </summary>
    public void SaveUserNotes(Session record, string text)
    {
        var saved = local?.Load(record.ID)
            ?? throw new UserError("This interview has been deleted.");
        saved.UserNotes = Wire.Bound(text, 20_000);
        local.Save(saved);
        record.UserNotes = saved.UserNotes;
        if (conversation?.ID == record.ID)
        {
            conversation.UserNotes = saved.UserNotes;
        }
    }

    /// <summary>
    /// Edits one segment's corrected text. Editing is allowed only when the record matches the
    /// stored revision, and it bumps the revision and clears the notes.
    /// </summary>
    public void Correct(Session record, Segment segment, string text)
    {
        if (conversation?.ID == record.ID && Phase != Listening.Idle)
        {
            throw new UserError("End the current session before editing its transcript.");
        }
        if (local?.Load(record.ID)?.Revision != record.Revision)
        {
            throw new UserError("Reopen the interview before editing it.");
        }
        var index = record.Segments.FindIndex(item => item.ID == segment.ID);
        if (index < 0)
        {
            return;
        }
        record.Segments[index] = segment with { CorrectedText = Wire.Bound(text, 10_000) };
        record.Revision++;
        record.Notes = null;
        local?.Save(record);
        if (conversation?.ID == record.ID)
        {
            conversation = record;
        }
    }

    /// <summary>
    /// Deletes on the server first. If that call fails, the local copy stays.
    /// </summary>
    public async Task Delete(Session record)
    {
        var scope = Accounts.Require();
        if (conversation?.ID == record.ID && Phase != Listening.Idle)
        {
            throw new UserError("End the current session before deleting it.");
        }
        if (record.ServerCreated)
        {
            await Accounts.Send<object>(scope, $"/v1/sessions/{record.ID}", verb: HttpMethod.Delete);
        }
        local?.Delete(record.ID);
        if (conversation?.ID == record.ID)
        {
            ResetConversation();
        }
    }

    /// <summary>
    /// Stops any session first so the transcript is finalized, logs out, and then clears the
    /// departing account's storage captured earlier.
    /// </summary>
    public async Task SignOut()
    {
        var account = Accounts.Require();
        if (Phase == Listening.Starting)
        {
            await Pause();
        }
        if (Phase is Listening.Live or Listening.Paused)
        {
            await Stop();
        }
        Accounts.Verify(account);
        var departing = local;
        var revoked = await Accounts.Logout();
        departing?.Clear();
        if (!revoked)
        {
            Say("Signed out on this device. Server revocation could not be confirmed.");
        }
    }

    /// <summary>
    /// Deletes on the server first. Forget runs even if clearing local data throws.
    /// </summary>
    public async Task DeleteAccount()
    {
        var account = Accounts.Require();
        await Accounts.Send<object>(account, "/v1/account/delete", new { });
        try
        {
            local?.Clear();
        }
        finally
        {
            Accounts.Forget(account);
        }
    }

    /// <summary>
    /// NewChat throws unless Idle, so nothing is deleted during a session.
    /// </summary>
    public void DeleteLocalData()
    {
        NewChat();
        if (local is null)
        {
            return;
        }
        foreach (var session in local.History(Options.Retention))
        {
            local.Delete(session.ID);
        }
        Say("Local interview history deleted.");
    }

    /// <summary>
    /// Freezes the clock so the final duration is saved, persists, and then tears everything down.
    /// </summary>
    public void Shutdown()
    {
        limitTimer.Stop();
        FreezeAudioMeters();
        PersistSafely();
        ResetConversation();
    }

    private record NoteResult(string Status, Notes? Notes);
    private record StreamTicket(string Ticket, int SampleRate, string Format, int Channels);
}
