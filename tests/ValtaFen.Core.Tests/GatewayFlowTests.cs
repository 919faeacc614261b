using System.Buffers.Binary;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;

namespace ValtaFen.Core.Tests;

// The program's Storage is Windows DPAPI; the tests keep the same values in memory.
public sealed class MemoryStore : IProtectedStore
{
    private readonly Dictionary<string, string> items = [];
    /// <summary>
    /// Values go through JSON with Wire.Json, so a read gives a copy, and a missing name gives
    /// default.
    /// </summary>
    public T? Read<T>(string name) => items.TryGetValue(name, out var json) ? JsonSerializer.Deserialize<T>(json, Wire.Json) : default;
    public void Write<T>(string name, T value) => items[name] = JsonSerializer.Serialize(value, Wire.Json);
    public void Delete(string name) => items.Remove(name);
}

// The gateway stand-in (stubs/Gateway), started on a loopback port for the test run.
public sealed class GatewayFixture : IAsyncLifetime
{
    private WebApplication? app;
    public HttpClient Http { get; } = Gateway.CreateClient();
    public Uri Origin { get; private set; } = null!;
    /// <summary>
    /// Requests run on several threads, hence a concurrent queue. Tests read it to prove a call
    /// never reached the gateway.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Paths { get; } = new();
    private CancellationTokenSource drop = new();

    // Cuts every open connection, as a network drop does.
    public void Drop() => Interlocked.Exchange(ref drop, new()).Cancel();

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port. The actual address can only be read from
        // app.Urls after StartAsync.
        app = ValtaFen.StandIn.StandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        app.Use(async (context, next) =>
        {
            Paths.Enqueue(context.Request.Path);
            // Each request, the live WebSocket included, aborts when the current drop source is
            // cancelled. Drop swaps in a fresh source before cancelling, so later connections
            // start uncancelled.
            using var dropped = drop.Token.Register(context.Abort);
            await next(context);
        });
        await app.StartAsync();
        Origin = new(app.Urls.Single() + "/");
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await app!.DisposeAsync();
    }
}

public sealed class GatewayFlowTests(GatewayFixture fixture) : IClassFixture<GatewayFixture>
{
    private sealed record Joined(Gateway Gateway, Accounts Accounts, MemoryStore Store, AccountScope Scope, string PageUser);

    // As Program and Workspace join the core: with a gateway set, the web origin is the gateway's.
    private async Task<Joined> SignIn(string email)
    {
        var gateway = new Gateway(fixture.Http, fixture.Origin);
        var store = new MemoryStore();
        var accounts = new Accounts(gateway, fixture.Origin, store);
        accounts.Load();
        var browser = await accounts.Begin("email", email);
        Assert.True(accounts.LoginPending);
        // Fetching the page stands in for the browser. The only thing taken from it is the
        // redirect link.
        var page = await fixture.Http.GetStringAsync(browser);
        // The href is HTML-encoded, so "&amp;" must be decoded before Links.Parse reads code and
        // state.
        var link = WebUtility.HtmlDecode(Regex.Match(page, "href=\"(com\\.valtafen\\.desktop:[^\"]+)\"").Groups[1].Value);
        await accounts.Exchange(Links.Parse(link) ?? throw new InvalidOperationException(link));
        return new(gateway, accounts, store, accounts.Scope!, Regex.Match(page, "<code id=\"user\">([^<]+)</code>").Groups[1].Value);
    }

    [Fact]
    public async Task SignInThroughTheBrowserPageGivesAScopeForThatUser()
    {
        var joined = await SignIn("ada.lovelace@example.com");
        Assert.False(joined.Accounts.LoginPending);
        Assert.Equal(joined.PageUser, joined.Scope.UserID);
        Assert.NotNull(joined.Store.Read<StoredDevice>("device"));
    }

    [Fact]
    public async Task AccessRefreshesAfterExpiryAndLogoutEndsTheTokens()
    {
        var joined = await SignIn("refresh@example.com");
        var stored = joined.Store.Read<StoredDevice>("device")!;
        // An expiry in the past makes a freshly loaded Accounts get a new access token through the
        // refresh token.
        joined.Store.Write("device", stored with { Expires = DateTimeOffset.UtcNow.AddMinutes(-1) });
        var accounts = new Accounts(joined.Gateway, fixture.Origin, joined.Store);
        accounts.Load();
        var scope = accounts.Scope!;
        var token = await accounts.Access(scope, CancellationToken.None);
        Assert.NotEqual(stored.Device.AccessToken, token);
        Assert.Equal(joined.PageUser, (await accounts.Send<Identity>(scope, "/v1/me")).UserID);

        Assert.True(await accounts.Logout());
        Assert.Null(accounts.Scope);
        Assert.Null(joined.Store.Read<StoredDevice>("device"));
        // After logout the gateway itself must refuse the old access token; forgetting it locally
        // is not enough.
        await Assert.ThrowsAsync<UserError>(() => joined.Gateway.Send<Identity>("/v1/me", null, token));
    }

    [Fact]
    public async Task BillingOpensACheckoutAndRefusesToManageWithoutACustomer()
    {
        var joined = await SignIn("billing@example.com");
        var billing = new Billing(joined.Accounts);
        var status = await billing.Status(joined.Scope);
        await billing.Open(joined.Scope, status.Prices[0].ID);

        var manage = await Assert.ThrowsAsync<UserError>(() => billing.Open(joined.Scope, null));
        Assert.Equal("There is no subscription to manage.", manage.Message);
        Assert.DoesNotContain("/v1/billing/portal", fixture.Paths);
    }

    [Fact]
    public async Task AssistStreamsDeltasThatEndCompleted()
    {
        var joined = await SignIn("assist@example.com");
        var id = Guid.NewGuid();
        var payload = new { requestID = id, context = new { action = "answer", question = "How do I reverse a list?" } };
        var token = await joined.Accounts.Access(joined.Scope, CancellationToken.None);
        var text = "";
        var types = new List<string>();
        await foreach (var item in joined.Gateway.Stream("/v1/assist", payload, token, id, CancellationToken.None))
        {
            types.Add(Wire.Text(item, "type"));
            text += Wire.Text(item, "text");
        }
        // There must be at least two deltas, with completed only as the last event.
        Assert.True(types.Count > 2);
        Assert.Equal("completed", types[^1]);
        Assert.All(types[..^1], type => Assert.Equal("delta", type));
        Assert.NotEmpty(AnswerDocument.Blocks(text));
    }

    // As Workspace starts listening: a session, a ticket, then Speech on the gateway's live address.
    private async Task<(Speech Speech, Channel<JsonElement> Events, List<UserError> Failures)> Listen(string email, string[] tracks)
    {
        var joined = await SignIn(email);
        var session = Guid.NewGuid();
        await joined.Accounts.Send<object>(joined.Scope, "/v1/sessions", new { id = session });
        var ticket = await joined.Accounts.Send<JsonElement>(joined.Scope, "/v1/live/ticket", new { sessionID = session });
        var events = Channel.CreateUnbounded<JsonElement>();
        var failures = new List<UserError>();
        var speech = new Speech(joined.Scope.Token);
        await speech.Start(joined.Gateway.LiveUri, Wire.Text(ticket, "ticket"), session, tracks, "en",
            item => events.Writer.TryWrite(item), failures.Add, CancellationToken.None);
        await Next(events, "ready");
        return (speech, events, failures);
    }

    private static async Task<Segment> Final(Channel<JsonElement> events, string track) =>
        (await Next(events, "transcript", item => item.GetProperty("segment").GetProperty("final").GetBoolean()
            && item.GetProperty("segment").GetProperty("track").GetString() == track))
            .GetProperty("segment").Deserialize<Segment>(Wire.Json)!;

    [Fact]
    public async Task SpeechGivesPartialThenFinalSegmentsAndTakesAudioAgainAfterResume()
    {
        var (speech, events, failures) = await Listen("speech@example.com", ["microphone"]);
        // One second of tone is followed by one second of silence. The test expects a partial
        // first, then a final with the same ID.
        for (var frame = 0; frame < 20; frame++)
        {
            speech.Add("microphone", Frame(frame, frame < 10 ? 0.3 : 0));
        }
        var partial = await Next(events, "transcript");
        Assert.False(partial.GetProperty("segment").GetProperty("final").GetBoolean());
        var segment = await Final(events, "microphone");
        Assert.Equal(partial.GetProperty("segment").GetProperty("id").GetGuid(), segment.ID);

        await speech.Pause();
        await Next(events, "paused");
        // After resume a new "ready" must come before audio is sent. Stop must then deliver the
        // three voiced frames as a new final segment before "completed".
        await speech.Resume(CancellationToken.None);
        await Next(events, "ready");
        for (var frame = 0; frame < 3; frame++)
        {
            speech.Add("microphone", Frame(frame, 0.3));
        }
        Assert.Empty(failures);
        await speech.Stop();
        Assert.NotEqual(segment.ID, (await Final(events, "microphone")).ID);
        await Next(events, "completed");
        Assert.False(speech.IsOpen);
    }

    // A network drop while listening: Speech must report it and close, so that Workspace recovers.
    [Fact]
    public async Task SpeechReportsADroppedConnection()
    {
        var (speech, _, failures) = await Listen("drop@example.com", ["microphone"]);
        fixture.Drop();
        // Polls up to 100 times at 100 ms, 10 s in all, for the reported failure.
        for (var wait = 0; wait < 100 && failures.Count == 0; wait++)
        {
            await Task.Delay(100);
        }
        Assert.Equal("speech_disconnected", Assert.Single(failures).Code);
        Assert.False(speech.IsOpen);
    }

    // Both tracks in real time, the microphone through Workspace's MicrophoneGate: a reply spoken after
    // the question's final segment must come back after it, or Wire.Candidate answers the question again.
    [Fact]
    public async Task AReplyAfterAHeardQuestionComesBackAfterIt()
    {
        var (speech, events, _) = await Listen("timing@example.com", ["system", "microphone"]);
        var gate = new MicrophoneGate();
        async Task Play(int from, int to, Func<int, bool> question, Func<int, bool> reply)
        {
            for (var step = from; step < to; step++)
            {
                speech.Add("system", Frame(step, question(step) ? 0.3 : 0));
                foreach (var item in gate.Take(Frame(step, reply(step) ? 0.3 : 0), step * 0.1))
                {
                    speech.Add("microphone", item);
                }
                // Frames go out in real time, 100 ms per step, so segment times follow the clock
                // as they do in the program.
                await Task.Delay(100);
            }
        }
        // Ten steps of question are followed by six silent steps. The reply then runs from step 16
        // to step 23.
        await Play(0, 16, step => step < 10, _ => false);
        var heard = await Final(events, "system");
        await Play(16, 32, _ => false, step => step < 24);
        await speech.Stop();
        var answered = await Final(events, "microphone");
        Assert.True(answered.StartMS > heard.EndMS, $"{answered.StartMS} <= {heard.EndMS}");
        // Null means the heard question counts as answered.
        Assert.Null(Wire.Candidate([heard, answered], false));
    }

    // 100 ms of a 440 Hz tone at 24 kHz, 16-bit mono, as Pcm emits it.
    private static byte[] Frame(int index, double amplitude)
    {
        var data = new byte[4800];
        for (var sample = 0; sample < 2400; sample++)
        {
            // Time runs on across frames by index, so consecutive frames join without a jump in
            // the wave.
            var time = (index * 2400 + sample) / 24000.0;
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(sample * 2), (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 440 * time)));
        }
        return data;
    }

    private static async Task<JsonElement> Next(Channel<JsonElement> events, string type, Func<JsonElement, bool>? match = null)
    {
        // Each wait gives up after 10 s, when ReadAsync throws instead of hanging the test. Events
        // of other types, or that fail the match, are skipped.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var item = await events.Reader.ReadAsync(timeout.Token);
            if (Wire.Text(item, "type") == type && (match is null || match(item)))
            {
                return item;
            }
        }
    }
}
