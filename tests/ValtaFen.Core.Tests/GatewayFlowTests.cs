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

    public async Task InitializeAsync()
    {
        app = ValtaFen.StandIn.StandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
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
        var page = await fixture.Http.GetStringAsync(browser);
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
        var identity = await joined.Accounts.Send<Identity>(joined.Scope, "/v1/me");
        Assert.Equal(joined.Scope.UserID, identity.UserID);
        Assert.Equal(("Ada Lovelace", "ada.lovelace@example.com", "email"),
            (identity.Profile.Name, identity.Profile.Email, identity.Profile.Provider));
    }

    [Fact]
    public async Task AccessRefreshesAfterExpiryAndLogoutEndsTheTokens()
    {
        var joined = await SignIn("refresh@example.com");
        var stored = joined.Store.Read<StoredDevice>("device")!;
        joined.Store.Write("device", stored with { Expires = DateTimeOffset.UtcNow.AddMinutes(-1) });
        var accounts = new Accounts(joined.Gateway, fixture.Origin, joined.Store);
        accounts.Load();
        var scope = accounts.Scope!;
        var token = await accounts.Access(scope, CancellationToken.None);
        Assert.NotEqual(stored.Device.AccessToken, token);
        Assert.Equal(joined.PageUser, (await accounts.Send<Identity>(scope, "/v1/me")).UserID);
        await Assert.ThrowsAsync<UserError>(() => joined.Gateway.Send<Device>("/v1/auth/refresh",
            new { refreshToken = stored.Device.RefreshToken }));

        Assert.True(await accounts.Logout());
        Assert.Null(accounts.Scope);
        Assert.Null(joined.Store.Read<StoredDevice>("device"));
        var refused = await Assert.ThrowsAsync<UserError>(() => joined.Gateway.Send<Identity>("/v1/me", null, token));
        Assert.Equal("unauthorized", refused.Code);
    }

    [Fact]
    public async Task BillingOpensACheckoutAndRefusesToManageWithoutACustomer()
    {
        var joined = await SignIn("billing@example.com");
        var billing = new Billing(joined.Accounts);
        var status = await billing.Status(joined.Scope);
        Assert.Equal(("free", false, false), (status.Plan, status.HasCustomer, status.HasSubscription));
        Assert.Equal(4, status.Prices.Length);

        var checkout = await billing.Open(joined.Scope, status.Prices[0].ID);
        Assert.Equal("checkout.stripe.com", checkout.Host);
        Assert.StartsWith("/c/pay/cs_test_", checkout.AbsolutePath);

        var manage = await Assert.ThrowsAsync<UserError>(() => billing.Open(joined.Scope, null));
        Assert.Equal("There is no subscription to manage.", manage.Message);
        var portal = await Assert.ThrowsAsync<UserError>(() =>
            joined.Accounts.Send<BillingLink>(joined.Scope, "/v1/billing/portal", new { }));
        Assert.Equal("no_customer", portal.Code);
        Assert.False((await billing.Status(joined.Scope)).HasCustomer);
    }

    [Fact]
    public async Task AssistStreamsAnAnswerBuiltFromTheContext()
    {
        var joined = await SignIn("assist@example.com");
        var id = Guid.NewGuid();
        var heard = new Segment(Guid.NewGuid(), "system", 0, 2400, 1, "Tell me about yourself?", true, 0, 23, null!);
        var payload = new
        {
            requestID = id,
            context = new
            {
                outputLanguage = "de", action = "answer", question = "How do I reverse a list?",
                profile = new Profile("Engineer", "Five years"), transcript = new[] { heard }
            }
        };
        var token = await joined.Accounts.Access(joined.Scope, CancellationToken.None);
        var text = "";
        var types = new List<string>();
        await foreach (var item in joined.Gateway.Stream("/v1/assist", payload, token, id, CancellationToken.None))
        {
            types.Add(Wire.Text(item, "type"));
            text += Wire.Text(item, "text");
        }
        Assert.True(types.Count > 2);
        Assert.Equal("completed", types[^1]);
        Assert.All(types[..^1], type => Assert.Equal("delta", type));
        var blocks = AnswerDocument.Blocks(text);
        Assert.Equal(new AnswerBlock(AnswerKind.Heading, "Answer"), blocks[0]);
        Assert.Equal("You asked: How do I reverse a list?", AnswerDocument.Plain(blocks[1].Text));
        Assert.Contains(blocks, block => block is { Kind: AnswerKind.Bullet, Text: "Output language: de" });
        Assert.Contains(blocks, block => block.Kind == AnswerKind.Bullet && block.Text.StartsWith("Transcript: 1 segment(s) (1 system)"));
        Assert.Equal(1, (await joined.Accounts.Send<Capacity>(joined.Scope, "/v1/entitlements")).AssistsUsed);
    }

    [Fact]
    public async Task SpeechFindsAVoicedStretchAndPausesResumesAndStops()
    {
        var joined = await SignIn("speech@example.com");
        var session = Guid.NewGuid();
        await joined.Accounts.Send<object>(joined.Scope, "/v1/sessions", new { id = session });
        var ticket = await joined.Accounts.Send<JsonElement>(joined.Scope, "/v1/live/ticket", new { sessionID = session });
        Assert.Equal(24000, ticket.GetProperty("sampleRate").GetInt32());
        var events = Channel.CreateUnbounded<JsonElement>();
        var failures = new List<UserError>();
        var speech = new Speech(joined.Scope.Token);
        await speech.Start(joined.Gateway.LiveUri, Wire.Text(ticket, "ticket"), session, ["microphone"], "en",
            item => events.Writer.TryWrite(item), failures.Add, CancellationToken.None);
        Assert.Equal("ready", Wire.Text(await Next(events, "ready"), "type"));

        for (var frame = 0; frame < 20; frame++)
        {
            speech.Add("microphone", Frame(frame, frame < 10 ? 0.3 : 0));
        }
        var partial = await Next(events, "transcript");
        Assert.False(partial.GetProperty("segment").GetProperty("final").GetBoolean());
        var final = await Next(events, "transcript", item => item.GetProperty("segment").GetProperty("final").GetBoolean());
        var segment = final.GetProperty("segment").Deserialize<Segment>(Wire.Json)!;
        Assert.Equal(partial.GetProperty("segment").GetProperty("id").GetGuid(), segment.ID);
        Assert.Equal(("microphone", 0L, 1000L), (segment.Track, segment.StartMS, segment.EndMS));
        Assert.StartsWith("[microphone] voice, 1.0 s at -13 dBFS", segment.Text);

        await speech.Pause();
        await Next(events, "paused");
        await speech.Resume(CancellationToken.None);
        await Next(events, "ready");
        for (var frame = 0; frame < 3; frame++)
        {
            speech.Add("microphone", Frame(frame, 0.3));
        }
        Assert.Empty(failures);
        await speech.Stop();
        var last = (await Next(events, "transcript", item => item.GetProperty("segment").GetProperty("final").GetBoolean()))
            .GetProperty("segment").Deserialize<Segment>(Wire.Json)!;
        Assert.Equal((0L, 300L), (last.StartMS, last.EndMS));
        Assert.NotEqual(segment.ID, last.ID);
        await Next(events, "completed");
        Assert.False(speech.IsOpen);
        Assert.Equal(2, (await joined.Accounts.Send<Capacity>(joined.Scope, "/v1/entitlements")).SecondsUsed);
    }

    // 100 ms of a 440 Hz tone at 24 kHz, 16-bit mono, as Pcm emits it.
    private static byte[] Frame(int index, double amplitude)
    {
        var data = new byte[4800];
        for (var sample = 0; sample < 2400; sample++)
        {
            var time = (index * 2400 + sample) / 24000.0;
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(sample * 2), (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 440 * time)));
        }
        return data;
    }

    private static async Task<JsonElement> Next(Channel<JsonElement> events, string type, Func<JsonElement, bool>? match = null)
    {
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
