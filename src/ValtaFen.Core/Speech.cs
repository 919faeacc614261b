/*
 * Streams captured audio to a speech-recognition WebSocket and relays its JSON events to the
 * caller. Start connects, sends a start message, runs the Read loop and waits for a ready event
 * before launching the Write loop. Write drains a bounded queue filled by Add and sends each chunk
 * as a base64 audio message with a per-track sequence number. Pause and Resume trade messages with
 * the server and wait for its paused and ready replies, and an epoch counter makes audio queued
 * before a pause get dropped. Stop drains the queue and waits for completion, Abort tears down
 * once, and the failure callback fires at most once.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace ValtaFen.Core;

public sealed class Speech
{
    private readonly CancellationTokenSource stop;
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Holds at most 300 chunks, each stamped with its capture time and epoch; a full queue makes
    /// Add abort the session.
    /// </summary>
    private readonly Channel<(string track, byte[] data, double time, int epoch)> audio = Channel.CreateBounded<(string track, byte[] data, double time, int epoch)>(300);
    private static TaskCompletionSource Signal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Replaced by Resume on each pause cycle, unlike completed, which is set once.
    /// </summary>
    private TaskCompletionSource ready = Signal(), paused = Signal();
    private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
    private readonly SemaphoreSlim sendGate = new(1);
    private readonly object writeGate = new();
    private Task? writer;
    private volatile bool stopping;
    private bool ended;
    private volatile bool accepting;
    private volatile int epoch;
    /// <summary>
    /// Set to 1 by the first Disconnect, so the failure callback runs once even if Read and Write
    /// both fail.
    /// </summary>
    private int disconnected;
    public bool IsOpen => socket.State == WebSocketState.Open && !stop.IsCancellationRequested;
    public Speech(CancellationToken account)
    {
        stop = CancellationTokenSource.CreateLinkedTokenSource(account);
    }
    public async Task Start(Uri uri, string ticket, Guid id, string[] tracks, string language, Action<JsonElement> receive, Action<UserError> fail, CancellationToken startup)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, startup);
        // One 15-second limit covers connecting, sending start and waiting for ready.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await socket.ConnectAsync(uri, deadline.Token);
            await Send(new { type = "start", ticket, sessionId = id, tracks, language }, deadline.Token);
            // Read must be running before the wait because the ready event arrives through it;
            // Write starts only after ready, when Add is accepting.
            _ = Read(receive, fail);
            await ready.Task.WaitAsync(deadline.Token);
            writer = Write(fail);
        }
        catch
        {
            Abort();
            throw;
        }
    }
    public void Add(string track, byte[] data)
    {
        var overflow = false;
        lock (writeGate)
        {
            // Uses the lock that Stop and Abort take to complete the queue, so no chunk reaches a
            // completed channel, where a false TryWrite would look like overflow.
            if (!accepting || stopping || stop.IsCancellationRequested) return;
            overflow = !audio.Writer.TryWrite((track, data, elapsed.Elapsed.TotalSeconds, epoch));
        }
        if (overflow) Abort();
    }
    private void SuspendInput()
    {
        // Bumping the epoch makes Send skip audio queued before this point.
        lock (writeGate) { accepting = false; epoch++; }
    }
    public async Task Pause(bool serverPausing = false)
    {
        SuspendInput();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        // No pause message is sent when the server started the pause or it is already confirmed;
        // either way the wait is capped at 6 seconds.
        if (!serverPausing && !paused.Task.IsCompleted)
            await Send(new { type = "pause" }, deadline.Token);
        await paused.Task.WaitAsync(deadline.Token);
    }
    public async Task Resume(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        await paused.Task.WaitAsync(deadline.Token);
        // Fresh signals are installed before sending resume, so the next paused and ready events
        // complete these rather than the finished ones.
        paused = Signal();
        ready = Signal();
        await Send(new { type = "resume" }, deadline.Token);
        await ready.Task.WaitAsync(deadline.Token);
    }
    private async Task Send(object body, CancellationToken ct, int? capturedEpoch = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Wire.Json);
        await sendGate.WaitAsync(ct);
        // The gate keeps to one send at a time, and a chunk whose epoch went stale while waiting
        // is silently dropped.
        try
        { if (capturedEpoch == null || capturedEpoch == epoch) await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { sendGate.Release(); }
    }
    private async Task Write(Action<UserError> fail)
    {
        var sequence = new Dictionary<string, int>();
        try
        {
            await foreach (var item in audio.Reader.ReadAllAsync(stop.Token))
            {
                var index = sequence.GetValueOrDefault(item.track);
                sequence[item.track] = index + 1;
                await Send(new
                {
                    type = "audio", track = item.track, seq = index,
                    timestampSec = item.time, payload = Convert.ToBase64String(item.data)
                }, stop.Token, item.epoch);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException)
        {
            // Socket errors during upload report a disconnect and end the session; cancellation
            // exits quietly.
            Disconnect(fail, new("Audio upload was interrupted.", "speech_disconnected"));
            Abort();
        }
    }
    private async Task Read(Action<JsonElement> receive, Action<UserError> fail)
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                message.SetLength(0);
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer, stop.Token);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        Disconnect(fail, new("Speech recognition disconnected.", "speech_disconnected")); return;
                    }
                    // The 1 MiB limit throws a UserError, which the catch below passes to fail as
                    // the reason.
                    if (message.Length + received.Count > 1048576) throw new UserError("Speech event was too large.");
                    message.Write(buffer, 0, received.Count);
                    if (received.EndOfMessage) break;
                }
                if (message.Length == 0)
                {
                    Disconnect(fail, new("Speech recognition disconnected.", "speech_disconnected")); return;
                }
                // GetBuffer exposes the whole backing array, so only the first Length bytes are
                // parsed.
                using var document = JsonDocument.Parse(message.GetBuffer().AsSpan(0, checked((int)message.Length)).ToArray());
                var kind = document.RootElement.Text("type");
                if (kind == "fatal")
                {
                    var error = document.RootElement.Text("error");
                    // Fatal events go straight to fail rather than through Disconnect, and are not
                    // passed to receive.
                    fail(error == "refresh_token_required" ? new("Please sign in again.", "refresh_token_required") :
                        error == "language_required" ? new("Choose an interview language to continue.", "language_required") : new("Speech capture stopped."));
                    return;
                }
                if (kind == "ready") { lock (writeGate) accepting = true; ready.TrySetResult(); }
                else if (kind == "paused") { SuspendInput(); paused.TrySetResult(); }
                else if (kind == "completed") completed.TrySetResult();
                // Cloned because the document is disposed at the end of each iteration.
                receive(document.RootElement.Clone());
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or JsonException or UserError)
        {
            Disconnect(fail, error as UserError ?? new("Speech recognition disconnected.", "speech_disconnected"));
            Abort();
        }
    }
    private void Disconnect(Action<UserError> fail, UserError reason)
    {
        if (Interlocked.Exchange(ref disconnected, 1) == 0) fail(reason);
    }
    public async Task Stop()
    {
        // Setting stopping blocks further Add calls, and completing the queue lets Write finish
        // after sending what is already queued.
        lock (writeGate) { if (ended) return; stopping = true; audio.Writer.TryComplete(); }
        // One 4-second budget covers draining, sending stop and awaiting completion; the session
        // is aborted either way.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        try
        {
            if (writer != null) await writer.WaitAsync(timeout.Token);
            await Send(new { type = "stop" }, timeout.Token);
            await completed.Task.WaitAsync(timeout.Token);
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { Abort(); }
    }
    public void Abort()
    {
        // Only the first call gets past this check to cancel and dispose the socket.
        lock (writeGate) { if (ended) return; ended = true; accepting = false; audio.Writer.TryComplete(); }
        stop.Cancel();
        socket.Dispose();
    }
}
