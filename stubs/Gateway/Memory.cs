// Part of the ValtaFen gateway stand-in (see Program.cs): the memory its answers are computed from.
using System.Text.Json;
using ValtaFen.Core;

namespace ValtaFen.StandIn;

public sealed class Refusal(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class User(string email, string provider)
{
    public Guid ID { get; } = Guid.NewGuid();
    public string Email { get; } = email;
    public string Provider { get; } = provider;
    public string Name => string.Join(' ', Email.Split('@')[0].Split('.', '_', '-', '+')
        .Where(part => part.Length > 0).Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
    public double Seconds { get; set; }
    public int Assists { get; set; }
    public int Finished { get; set; }
    public bool Deleted { get; set; }
}

public sealed record Grant(User User, Guid Device, DateTimeOffset Expires);

public sealed record Ticket(User User, Guid Session, DateTimeOffset Expires);

public sealed class Login(Guid installation, string challenge, string state, string provider, string? email)
{
    public Guid ID { get; } = Guid.NewGuid();
    public Guid Installation { get; } = installation;
    public string Challenge { get; } = challenge;
    public string State { get; } = state;
    public string Provider { get; } = provider;
    public string? Email { get; set; } = email;
    public string? Code { get; set; }
    public User? User { get; set; }
    public DateTimeOffset Expires { get; } = DateTimeOffset.UtcNow.AddMinutes(10);
}

public sealed class Meeting(User owner)
{
    public User Owner { get; } = owner;
    public bool Finalized { get; set; }
}

public sealed class Memory
{
    public const int TokenSeconds = 3600, SecondsLimit = 1800, AssistsLimit = 25, SessionLimit = 1800;
    public object Gate { get; } = new();
    public Dictionary<Guid, Login> Logins { get; } = [];
    public Dictionary<string, User> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<(Guid, Guid), Guid> Devices { get; } = [];
    public Dictionary<string, Grant> Access { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Grant> Refresh { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Ticket> Tickets { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, Meeting> Meetings { get; } = [];
    public Dictionary<Guid, (User User, CancellationTokenSource Cancel)> Answers { get; } = [];

    // Callers hold Gate.
    public User Account(string email, string provider)
    {
        if (!Users.TryGetValue(email, out var user))
        {
            Users[email] = user = new(email, provider);
        }
        return user;
    }

    public object Issue(User user, Guid installation)
    {
        if (!Devices.TryGetValue((user.ID, installation), out var device))
        {
            Devices[(user.ID, installation)] = device = Guid.NewGuid();
        }
        string access = "vfa_" + Links.RandomToken(), refresh = Links.RandomToken();
        Access[access] = new(user, device, DateTimeOffset.UtcNow.AddSeconds(TokenSeconds));
        Refresh[refresh] = new(user, device, DateTimeOffset.UtcNow.AddDays(30));
        return new
        {
            accessToken = access, refreshToken = refresh, userID = user.ID, deviceID = device,
            expiresIn = TokenSeconds, fixture = true
        };
    }

    public void Revoke(Func<Grant, bool> which)
    {
        foreach (var tokens in new[] { Access, Refresh })
        {
            foreach (var token in tokens.Where(pair => which(pair.Value)).Select(pair => pair.Key).ToArray())
            {
                tokens.Remove(token);
            }
        }
    }

    public Grant Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        lock (Gate)
        {
            if (header.StartsWith("Bearer ", StringComparison.Ordinal)
                && Access.TryGetValue(header[7..], out var grant)
                && grant.Expires > DateTimeOffset.UtcNow && !grant.User.Deleted)
            {
                return grant;
            }
        }
        throw new Refusal(401, "unauthorized", "Sign in again to continue.");
    }

    public Meeting Meeting(User user, Guid id)
    {
        if (Meetings.TryGetValue(id, out var meeting) && meeting.Owner == user)
        {
            return meeting;
        }
        throw new Refusal(404, "session_not_found", "This session is unknown to the gateway.");
    }
}

public static class Field
{
    public static JsonElement Item(this JsonElement value, string name)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }
        }
        return default;
    }

    public static string Str(this JsonElement value, string name) =>
        value.Item(name) is { ValueKind: JsonValueKind.String } item ? item.GetString()! : "";

    public static Guid Uuid(this JsonElement value, string name) =>
        Guid.TryParse(value.Str(name), out var id) ? id : Guid.Empty;

    public static long Number(this JsonElement value, string name) =>
        value.Item(name) is { ValueKind: JsonValueKind.Number } item && item.TryGetInt64(out var number) ? number : -1;

    public static JsonElement[] List(this JsonElement value, string name) =>
        value.Item(name) is { ValueKind: JsonValueKind.Array } items ? [.. items.EnumerateArray()] : [];

    public static async Task<JsonElement> Body(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body, default, request.HttpContext.RequestAborted);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return document.RootElement.Clone();
            }
        }
        catch (JsonException)
        {
        }
        throw new Refusal(400, "invalid_request", "The request body must be a JSON object.");
    }

    public static void Check(bool valid, string message)
    {
        if (!valid)
        {
            throw new Refusal(400, "invalid_request", message);
        }
    }
}
