/*
 * Sends JSON requests to an API under a fixed origin, accepting only paths below /v1/, and turns
 * non-success responses into UserError messages. Send reads a whole JSON body. Stream reads a
 * server-sent event stream and yields each event whose requestID matches the caller's id, ending
 * at a completed or error event. Both build the message through Request and call Check before
 * reading any content.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;

namespace ValtaFen.Core;

public sealed class Gateway(HttpClient http, Uri origin)
{
    private readonly HttpClient client = http;

    /// <summary>
    /// Redirects are not followed, so a 3xx response reaches Check as a non-success status and
    /// becomes an error.
    /// </summary>
    public static HttpClient CreateClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        Timeout = TimeSpan.FromSeconds(55),
        MaxResponseContentBufferSize = 4_000_000
    };
    public Uri Origin { get; } = origin;
    public Uri LiveUri { get => new UriBuilder(new Uri(Origin, "/v1/live"))
        {
            Scheme = Origin.Scheme == "https" ? "wss" : "ws",
            Port = Origin.IsDefaultPort ? -1 : Origin.Port
        }.Uri;
    }

    public async Task<T> Send<T>(string path, object? body,
        string? token = null, CancellationToken ct = default, HttpMethod? verb = null)
    {
        using var request = Request(path, body, token, verb);
        using var response = await client.SendAsync(request, ct);
        // Check throws before deserializing, so an error body is never read as T, and a JSON null
        // body becomes a UserError.
        await Check(response, ct);
        return await response.Content.ReadFromJsonAsync<T>(Wire.Json, ct)
            ?? throw new UserError("The server returned an incomplete response.");
    }

    public async IAsyncEnumerable<JsonElement> Stream(string path, object? body,
        string? token, Guid id, [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct)
    {
        // The linked source keeps the caller's cancellation and also ends the whole stream,
        // including reading events, after 60 seconds.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(60));
        using var request = Request(path, body, token, HttpMethod.Post);
        request.Headers.Accept.ParseAdd("text/event-stream");
        // ResponseHeadersRead returns once headers arrive, so events are read as the server sends
        // them rather than after the full body is buffered.
        using var response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, linked.Token);
        await Check(response, linked.Token);
        if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
        {
            throw new UserError("The response stream could not be verified.");
        }
        using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
        using var reader = new StreamReader(stream);
        await foreach (var payload in ReadEvents(reader, id, linked.Token))
        {
            yield return payload;
        }
    }

    /// <summary>
    /// Splits the text on '\n' and strips a trailing '\r'. A "data: " line holds one JSON event,
    /// and a blank line ends it. A second data line before that blank line throws, and other lines
    /// are ignored. Reaching end of input before a completed or error event throws the interruption
    /// error.
    /// </summary>
    public static async IAsyncEnumerable<JsonElement> ReadEvents(TextReader reader, Guid id,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        string? pending = null;
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), ct);
            if (read == 0) { break; }
            for (var index = 0; index < read; index++)
            {
                if (buffer[index] != '\n')
                {
                    line.Append(buffer[index]);
                    // The limit counts characters in the current line, so one oversized event
                    // fails without the whole stream being held.
                    if (line.Length > 128_000)
                    {
                        throw new UserError("The response event was too large.");
                    }
                    continue;
                }
                var value = line.ToString().TrimEnd('\r');
                line.Clear();
                if (value.StartsWith("data: ", StringComparison.Ordinal))
                {
                    if (pending is not null) { throw new UserError("The response event was malformed."); }
                    pending = value[6..];
                }
                // For "data: {...}\r\n" followed by "\r\n", the first line stores pending and the
                // empty second line triggers parsing. A blank line with nothing pending is
                // skipped.
                if (value.Length != 0 || pending is null) { continue; }
                using var document = JsonDocument.Parse(pending, new()
                {
                    MaxDepth = 32
                });
                pending = null;
                var payload = document.RootElement;
                if (!Guid.TryParse(Wire.Text(payload, "requestID"), out var reportedID) || reportedID != id)
                {
                    throw new UserError("The response did not match the request.");
                }
                // The document is disposed when this iteration ends, so the element is cloned to
                // stay usable by the consumer.
                yield return payload.Clone();
                var type = Wire.Text(payload, "type");
                if (type is "completed" or "error") { yield break; }
            }
        }
        throw new UserError("Response interrupted. Try again.");
    }

    private HttpRequestMessage Request(string path, object? body, string? bearer,
        HttpMethod? verb)
    {
        // After resolving against Origin, the path must still pass Links.IsOrigin and start with
        // /v1/. Dot segments are resolved by Uri, so "/v1/../x" becomes "/x" and is rejected.
        if (!path.StartsWith("/v1/", StringComparison.Ordinal)
            || path.ContainsAny(['\\', '?', '#']))
        {
            throw new ArgumentException("Invalid API path.", nameof(path));
        }

        var request = new Uri(Origin, path);
        if (!Links.IsOrigin(request, Origin) || !request.AbsolutePath.StartsWith("/v1/", StringComparison.Ordinal))
        {
            throw new ArgumentException("Invalid API path.", nameof(path));
        }

        // Without an explicit verb, a request with no body is a GET and any body makes it a POST.
        var message = new HttpRequestMessage(verb ?? (body is null ? HttpMethod.Get : HttpMethod.Post), request);
        if (body is not null)
        {
            message.Content = JsonContent.Create(body, null, Wire.Json);
        }
        if (bearer is not null)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }
        return message;
    }

    private static async Task Check(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        try
        {
            // Only up to 64,000 bytes of an error body are buffered. A body shaped like
            // {"error":{"message","code"}} with a message of 1 to 300 characters becomes that
            // UserError.
            await response.Content.LoadIntoBufferAsync(64_000, ct);
            var element = await response.Content.ReadFromJsonAsync<JsonElement>(Wire.Json, ct);
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty("error", out var error))
            {
                var message = Wire.Text(error, "message");
                if (message.Length is > 0 and <= 300)
                {
                    // UserError does not match the catch filter, so it propagates. JSON, HTTP or
                    // unsupported-content failures fall through to the generic message.
                    throw new UserError(message, Wire.Text(error, "code"));
                }
            }
        }
        catch (Exception error) when (error is JsonException or HttpRequestException or NotSupportedException) { }
        throw new UserError(response.StatusCode == HttpStatusCode.Unauthorized
            ? "Sign in again to continue." : "The ValtaFen server is temporarily unavailable.");
    }

}
