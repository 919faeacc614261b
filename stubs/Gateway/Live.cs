// Part of the ValtaFen gateway stand-in (see Program.cs): live audio. No speech is recognised; each
// track's voiced stretches are found by level and described in transcript segments.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;

namespace ValtaFen.StandIn;

public static class Live
{
    public const int Rate = 24000;

    public static async Task Serve(HttpContext context, Memory memory)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var ct = context.RequestAborted;
        try
        {
            var start = await Receive(socket, ct);
            Ticket? ticket = null;
            lock (memory.Gate)
            {
                if (start.Str("type") == "start" && memory.Tickets.Remove(start.Str("ticket"), out var found)
                    && found.Expires > DateTimeOffset.UtcNow && found.Session == start.Uuid("sessionId") && !found.User.Deleted)
                {
                    ticket = found;
                }
            }
            var voices = start.List("tracks").Select(track => track.ValueKind == JsonValueKind.String ? track.GetString() : null)
                .Where(track => track is "microphone" or "system").Distinct().ToDictionary(track => track!, track => new Voice(track!));
            if (ticket is null)
            {
                await Send(socket, new { type = "fatal", error = "invalid_ticket" }, ct);
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", ct);
                return;
            }
            await Send(socket, new { type = "ready" }, ct);
            var paused = false;
            double? origin = null;
            while (socket.State == WebSocketState.Open)
            {
                var message = await Receive(socket, ct);
                switch (message.Str("type"))
                {
                    case "audio" when !paused && voices.TryGetValue(message.Str("track"), out var voice):
                        byte[] pcm;
                        try
                        {
                            pcm = Convert.FromBase64String(message.Str("payload"));
                        }
                        catch (FormatException)
                        {
                            continue;
                        }
                        lock (memory.Gate)
                        {
                            ticket.User.Seconds += pcm.Length / 2.0 / Rate / voices.Count;
                        }
                        var time = message.Item("timestampSec") is { ValueKind: JsonValueKind.Number } at ? at.GetDouble() : 0;
                        origin ??= time;
                        foreach (var segment in voice.Add(pcm, message.Number("seq"), time - origin.Value))
                        {
                            await Send(socket, segment, ct);
                        }
                        break;
                    case "pause":
                        await Flush(socket, voices.Values, ct);
                        paused = true;
                        await Send(socket, new { type = "paused" }, ct);
                        break;
                    case "resume":
                        foreach (var each in voices.Values)
                        {
                            each.Restart();
                        }
                        (paused, origin) = (false, null);
                        await Send(socket, new { type = "ready" }, ct);
                        break;
                    case "stop":
                        await Flush(socket, voices.Values, ct);
                        await Send(socket, new { type = "completed" }, ct);
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "completed", ct);
                        return;
                }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or JsonException or EndOfStreamException)
        {
        }
    }

    private static async Task Flush(WebSocket socket, IEnumerable<Voice> voices, CancellationToken ct)
    {
        foreach (var segment in voices.Select(voice => voice.Flush()).OfType<object>().ToArray())
        {
            await Send(socket, segment, ct);
        }
    }

    private static Task Send(WebSocket socket, object value, CancellationToken ct) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, ct);

    private static async Task<JsonElement> Receive(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, ct);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                throw new EndOfStreamException();
            }
            message.Write(buffer, 0, received.Count);
            if (received.EndOfMessage)
            {
                using var document = JsonDocument.Parse(message.ToArray());
                return document.RootElement.Clone();
            }
        }
    }

    // One track: 20 ms frames, voiced when their RMS reaches the threshold; a stretch ends after half a second of quiet.
    private sealed class Voice(string track)
    {
        private const int Frame = Rate / 50, Quiet = Rate / 2, Every = Rate / 4;
        private const double Threshold = 0.015;
        private byte[] rest = [];
        private long samples, start = -1, voicedEnd, reported, voiced, firstSeq, lastSeq;
        private double energy, peak;
        private int revision;
        private Guid id;

        // Each packet starts at its time on the stream's clock, so that audio the client left out still counts.
        public List<object> Add(byte[] data, long seq, double time)
        {
            samples = Math.Max(samples, (long)(time * Rate));
            byte[] bytes = [.. rest, .. data];
            var whole = bytes.Length / (Frame * 2) * Frame * 2;
            rest = bytes[whole..];
            var output = new List<object>();
            for (var offset = 0; offset < whole; offset += Frame * 2, samples += Frame)
            {
                double sum = 0, top = 0;
                for (var index = offset; index < offset + Frame * 2; index += 2)
                {
                    var sample = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index)) / 32768.0;
                    sum += sample * sample;
                    top = Math.Max(top, Math.Abs(sample));
                }
                if (Math.Sqrt(sum / Frame) >= Threshold)
                {
                    if (start < 0)
                    {
                        (id, start, reported, firstSeq, voiced, energy, peak, revision) = (Guid.NewGuid(), samples, samples, seq, 0, 0, 0, 0);
                    }
                    (voicedEnd, lastSeq, voiced, energy, peak) = (samples + Frame, seq, voiced + Frame, energy + sum, Math.Max(peak, top));
                }
                else if (start >= 0 && samples + Frame - voicedEnd >= Quiet)
                {
                    output.Add(Segment(true));
                }
            }
            if (start >= 0 && voicedEnd - reported >= Every)
            {
                reported = voicedEnd;
                output.Add(Segment(false));
            }
            return output;
        }

        public object? Flush() => start >= 0 ? Segment(true) : null;

        public void Restart()
        {
            (samples, rest, start) = (0, [], -1);
        }

        private object Segment(bool final)
        {
            var seconds = (voicedEnd - start) / (double)Rate;
            var level = 20 * Math.Log10(Math.Sqrt(energy / voiced));
            var text = final
                ? string.Create(CultureInfo.InvariantCulture, $"[{track}] voice, {seconds:0.0} s at {level:0} dBFS, peak {20 * Math.Log10(peak):0} dBFS (not recognised)")
                : string.Create(CultureInfo.InvariantCulture, $"[{track}] voice, {seconds:0.0} s so far at {level:0} dBFS…");
            var segment = new
            {
                type = "transcript",
                segment = new
                {
                    id, track, startMS = start * 1000 / Rate, endMS = voicedEnd * 1000 / Rate, revision = revision++,
                    text, final, sequenceStart = firstSeq, sequenceEnd = lastSeq
                }
            };
            if (final)
            {
                start = -1;
            }
            return segment;
        }
    }
}
