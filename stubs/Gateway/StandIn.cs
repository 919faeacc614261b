// Part of the ValtaFen gateway stand-in (see Program.cs): its routes, as ValtaFen.Core and the program call them.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValtaFen.Core;

namespace ValtaFen.StandIn;

public static partial class StandIn
{
    private const string Redirect = "com.valtafen.desktop:/auth/callback";
    private static readonly (string Plan, string Interval, int Amount)[] Catalogue =
        [("pro", "month", 2000), ("pro", "year", 19200), ("privacy", "month", 3000), ("privacy", "year", 28800)];

    [GeneratedRegex("^[A-Za-z0-9_-]{43,128}$")]
    private static partial Regex Token();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var memory = new Memory();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Refusal refusal) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = refusal.Status;
                await context.Response.WriteAsJsonAsync(new { error = new { code = refusal.Code, message = refusal.Message } });
            }
        });
        var none = new { };

        app.MapPost("/v1/auth/desktop/start", async (HttpContext context) =>
        {
            var body = await Field.Body(context.Request);
            string challenge = body.Str("codeChallenge"), state = body.Str("state"), email = body.Str("email");
            Field.Check(challenge.Length == 43 && Token().IsMatch(challenge) && Token().IsMatch(state)
                && body.Uuid("installationId") != Guid.Empty && body.Str("redirectURI") == Redirect,
                "The sign-in request is incomplete.");
            var login = new Login(body.Uuid("installationId"), challenge, state,
                body.Str("provider") == "google" ? "google" : "email", email.Contains('@') ? email : null);
            lock (memory.Gate)
            {
                memory.Logins[login.ID] = login;
            }
            var origin = $"{context.Request.Scheme}://{context.Request.Host}";
            return Results.Json(new { transaction = login.ID, browserURL = $"{origin}/login?transaction={login.ID}" });
        });

        app.MapGet("/login", (HttpContext context) =>
        {
            var query = context.Request.Query;
            string typed = query["email"].ToString().Trim(), code = Links.RandomToken();
            Login? login;
            lock (memory.Gate)
            {
                if (!Guid.TryParse(query["transaction"], out var id) || !memory.Logins.TryGetValue(id, out login)
                    || login.Expires <= DateTimeOffset.UtcNow)
                {
                    return Results.Content(Page("<p>This sign-in is unknown or expired. Start again in ValtaFen.</p>"),
                        "text/html", Encoding.UTF8, 404);
                }
                if (typed.Length is > 2 and <= 254 && typed.Contains('@'))
                {
                    login.Email = typed;
                }
                login.Email ??= $"guest-{login.Installation.ToString("N")[..8]}@stand-in.invalid";
                login.User = memory.Account(login.Email, login.Provider);
                login.Code = code;
            }
            var link = $"{Redirect}?code={code}&state={login.State}";
            return Results.Content(Page($"""
                <p>No identity provider is reached here. You sign in as <b>{Html(login.Email)}</b>
                (provider {login.Provider}, user <code id="user">{login.User.ID}</code>).</p>
                <p><a id="continue" href="{Html(link)}">Continue to ValtaFen</a></p>
                <form method="get" action="/login"><input type="hidden" name="transaction" value="{login.ID}">
                <input name="email" type="email" placeholder="another email"> <button>Use this email</button></form>
                """), "text/html", Encoding.UTF8);
        });

        app.MapPost("/v1/auth/desktop/exchange", async (HttpContext context) =>
        {
            var body = await Field.Body(context.Request);
            lock (memory.Gate)
            {
                if (!memory.Logins.Remove(body.Uuid("transaction"), out var login) || login.Expires <= DateTimeOffset.UtcNow
                    || login.Installation != body.Uuid("installationId") || login.State != body.Str("state")
                    || login.Code is null || login.Code != body.Str("code") || login.User is not { Deleted: false } user
                    || body.Str("redirectURI") != Redirect || Challenge(body.Str("codeVerifier")) != login.Challenge)
                {
                    throw new Refusal(400, "invalid_grant", "The sign-in could not be verified. Start again in ValtaFen.");
                }
                return Results.Json(memory.Issue(user, login.Installation));
            }
        });

        app.MapPost("/v1/auth/refresh", async (HttpContext context) =>
        {
            var body = await Field.Body(context.Request);
            lock (memory.Gate)
            {
                if (!memory.Refresh.Remove(body.Str("refreshToken"), out var grant)
                    || grant.Expires <= DateTimeOffset.UtcNow || grant.User.Deleted)
                {
                    throw new Refusal(401, "invalid_refresh_token", "Sign in again to continue.");
                }
                var installation = memory.Devices.First(pair => pair.Value == grant.Device).Key.Item2;
                return Results.Json(memory.Issue(grant.User, installation));
            }
        });

        app.MapPost("/v1/auth/logout", (HttpContext context) =>
        {
            var caller = memory.Caller(context);
            lock (memory.Gate)
            {
                memory.Revoke(grant => grant.Device == caller.Device);
            }
            return Results.Json(none);
        });

        app.MapGet("/v1/me", (HttpContext context) =>
        {
            var user = memory.Caller(context).User;
            return Results.Json(new { userID = user.ID, profile = new { name = user.Name, email = user.Email, provider = user.Provider } });
        });

        app.MapGet("/v1/entitlements", (HttpContext context) =>
        {
            var user = memory.Caller(context).User;
            lock (memory.Gate)
            {
                return Results.Json(new
                {
                    plan = "free", screenPrivacy = false, secondsUsed = (int)user.Seconds, secondsLimit = Memory.SecondsLimit,
                    assistsUsed = user.Assists, assistsLimit = Memory.AssistsLimit,
                    freeMeetingsRemaining = Math.Max(0, 1 - user.Finished), sessionLimit = Memory.SessionLimit
                });
            }
        });

        app.MapPost("/v1/account/delete", (HttpContext context) =>
        {
            var user = memory.Caller(context).User;
            lock (memory.Gate)
            {
                user.Deleted = true;
                memory.Users.Remove(user.Email);
                memory.Revoke(grant => grant.User == user);
                foreach (var id in memory.Meetings.Where(pair => pair.Value.Owner == user).Select(pair => pair.Key).ToArray())
                {
                    memory.Meetings.Remove(id);
                }
            }
            return Results.Json(none);
        });

        app.MapPost("/v1/creator-launch", (HttpContext context) =>
        {
            memory.Caller(context);
            return Results.Json(none);
        });

        app.MapPost("/v1/creator-referral", async (HttpContext context) =>
        {
            memory.Caller(context);
            if (!Links.IsReferral((await Field.Body(context.Request)).Str("code")))
            {
                throw new Refusal(400, "invalid_referral", "Enter a valid creator code.");
            }
            return Results.Json(none);
        });

        app.MapPost("/v1/creator-invites/redeem", async (HttpContext context) =>
        {
            memory.Caller(context);
            var body = await Field.Body(context.Request);
            Field.Check(body.Item("accepted").ValueKind == JsonValueKind.True, "Accept the creator terms first.");
            throw new Refusal(404, "invitation_not_found", $"The invitation \"{Wire.Bound(body.Str("code"), 40)}\" is not valid.");
        });

        app.MapPost("/v1/sessions", async (HttpContext context) =>
        {
            var user = memory.Caller(context).User;
            var id = (await Field.Body(context.Request)).Uuid("id");
            Field.Check(id != Guid.Empty, "A session needs an id.");
            lock (memory.Gate)
            {
                memory.Meetings.TryAdd(id, new(user));
            }
            return Results.Json(none);
        });

        app.MapPost("/v1/sessions/{id:guid}/finalize", (HttpContext context, Guid id) =>
        {
            var user = memory.Caller(context).User;
            lock (memory.Gate)
            {
                var meeting = memory.Meeting(user, id);
                if (!meeting.Finalized)
                {
                    meeting.Finalized = true;
                    user.Finished++;
                }
            }
            return Results.Json(none);
        });

        app.MapDelete("/v1/sessions/{id:guid}", (HttpContext context, Guid id) =>
        {
            var user = memory.Caller(context).User;
            lock (memory.Gate)
            {
                if (memory.Meetings.TryGetValue(id, out var meeting) && meeting.Owner == user)
                {
                    memory.Meetings.Remove(id);
                }
            }
            return Results.Json(none);
        });

        app.MapPost("/v1/live/ticket", async (HttpContext context) =>
        {
            var user = memory.Caller(context).User;
            var session = (await Field.Body(context.Request)).Uuid("sessionID");
            var ticket = Links.RandomToken();
            lock (memory.Gate)
            {
                memory.Meeting(user, session);
                if (user.Seconds >= Memory.SecondsLimit)
                {
                    throw new Refusal(402, "quota_exhausted", "Your listening allowance has been used.");
                }
                memory.Tickets[ticket] = new(user, session, DateTimeOffset.UtcNow.AddMinutes(1));
            }
            return Results.Json(new { ticket, sampleRate = Live.Rate, format = "pcm_s16le", channels = 1 });
        });

        app.Map("/v1/live", (HttpContext context) => Live.Serve(context, memory));
        app.MapPost("/v1/assist", (HttpContext context) => Assist(context, memory, false));
        app.MapPost("/v1/assist/automatic", (HttpContext context) => Assist(context, memory, true));

        app.MapDelete("/v1/assist/{id:guid}", (HttpContext context, Guid id) =>
        {
            var user = memory.Caller(context).User;
            lock (memory.Gate)
            {
                if (memory.Answers.TryGetValue(id, out var answer) && answer.User == user)
                {
                    answer.Cancel.Cancel();
                }
            }
            return Results.Json(none);
        });

        app.MapPost("/v1/notes", async (HttpContext context) =>
        {
            var user = memory.Caller(context).User;
            var body = await Field.Body(context.Request);
            var revision = body.Number("transcriptRevision");
            var transcript = body.List("transcript").Where(item => item.Uuid("id") != Guid.Empty).ToArray();
            Field.Check(revision >= 0 && transcript.Length > 0, "Notes need a completed transcript and its revision.");
            lock (memory.Gate)
            {
                memory.Meeting(user, body.Uuid("sessionID"));
            }
            return Results.Json(new { status = "completed", notes = Answers.Notes(transcript, revision, body.Str("outputLanguage")) });
        });

        app.MapGet("/v1/billing/status", (HttpContext context) =>
        {
            var user = memory.Caller(context).User;
            return Results.Json(new
            {
                userID = user.ID, enabled = true, testMode = true, plan = "free", status = "free",
                hasCustomer = false, hasSubscription = false, canChangePlan = false, currentChoice = "",
                cancelAtPeriodEnd = false, periodEnd = (long?)null, billingEmail = user.Email, accessIssue = "",
                prices = Catalogue.Select(price => new
                {
                    id = $"{price.Plan}_{price.Interval}", plan = price.Plan,
                    name = $"{(price.Plan == "pro" ? "Pro" : "Pro + Screen-sharing privacy")}, {price.Interval}ly",
                    amount = price.Amount, currency = "usd", interval = price.Interval
                })
            });
        });

        app.MapPost("/v1/billing/checkout", async (HttpContext context) =>
        {
            memory.Caller(context);
            var choice = (await Field.Body(context.Request)).Str("choice");
            Field.Check(Catalogue.Any(price => $"{price.Plan}_{price.Interval}" == choice), "This plan is unavailable.");
            return Results.Json(new { url = "https://checkout.stripe.com/c/pay/cs_test_" + Links.RandomToken(), kind = "checkout", choice });
        });

        app.MapPost("/v1/billing/portal", (HttpContext context) =>
        {
            memory.Caller(context);
            throw new Refusal(409, "no_customer", "There is no subscription to manage.");
        });
        return app;
    }

    private static async Task Assist(HttpContext context, Memory memory, bool automatic)
    {
        var user = memory.Caller(context).User;
        var body = await Field.Body(context.Request);
        var id = body.Uuid("requestID");
        var request = body.Item("context");
        Field.Check(id != Guid.Empty && request.ValueKind == JsonValueKind.Object, "An answer needs a requestID and a context.");
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        lock (memory.Gate)
        {
            if (user.Assists >= Memory.AssistsLimit)
            {
                throw new Refusal(402, "quota_exhausted", "Your answer allowance has been used.");
            }
            memory.Answers[id] = (user, cancel);
        }
        try
        {
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            async Task Event(object value)
            {
                await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(value)}\n\n", cancel.Token);
                await context.Response.Body.FlushAsync(cancel.Token);
            }
            if (automatic)
            {
                var source = body.Uuid("sourceID");
                var heard = request.List("transcript").FirstOrDefault(item => source != Guid.Empty && item.Uuid("id") == source);
                var question = Answers.Said(heard);
                var suggest = question.Length > 0;
                await Event(new
                {
                    type = "completed", requestID = id,
                    result = new
                    {
                        decision = suggest ? "suggest" : "wait", question = suggest ? question : "",
                        answer = suggest ? Answers.Markdown(request, question) : "",
                        sourceIDs = suggest ? new[] { source } : []
                    }
                });
                if (!suggest)
                {
                    return;
                }
            }
            else
            {
                foreach (var piece in Answers.Pieces(Answers.Markdown(request, null)))
                {
                    await Event(new { type = "delta", requestID = id, text = piece });
                    await Task.Delay(15, cancel.Token);
                }
                await Event(new { type = "completed", requestID = id });
            }
            lock (memory.Gate)
            {
                user.Assists++;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
        finally
        {
            lock (memory.Gate)
            {
                memory.Answers.Remove(id);
            }
        }
    }

    private static string Challenge(string verifier) => Token().IsMatch(verifier)
        ? System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
        : "";

    private static string Html(string text) => WebUtility.HtmlEncode(text);

    private static string Page(string content) => $"""
        <!doctype html><html lang="en"><head><meta charset="utf-8"><title>ValtaFen sign-in (stand-in)</title></head>
        <body style="font-family: sans-serif; max-width: 36em; margin: 3em auto">
        <h1>ValtaFen sign-in</h1><p><i>The ValtaFen gateway stand-in: no real sign-in happens here.</i></p>
        {content}
        </body></html>
        """;
}
