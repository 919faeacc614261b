/*
 * Captures microphone and system-output audio through WASAPI and mixes each device down to mono
 * samples. Pcm collects the samples and emits frames, which are passed on tagged with their track
 * name. Start opens one device per track and accepts only 32-bit float or 16-bit integer formats;
 * for the system track it also plays silence so that loopback keeps delivering data. Dispose sets
 * a volatile flag before releasing the devices, so callbacks that still arrive do nothing. Check,
 * MeasureMicrophone and Level build on Start to give short device tests and a 0–1 meter value.
 */
using System.Buffers.Binary;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ValtaFen.Core;

namespace ValtaFen.Windows;

sealed class AudioCapture : IDisposable
{
    private readonly List<(string Track, WasapiCapture Device)> devices = [];
    private readonly List<WasapiOut> silences = [];
    private volatile bool disposed;

    public void Start(IEnumerable<string> tracks, Action<string, byte[]> packet, Action<string> stopped)
    {
        foreach (var track in tracks)
        {
            try
            {
                // Any track name other than "system" opens the default capture device.
                var device = track == "system" ? new WasapiLoopbackCapture() : new WasapiCapture();
                // Added before the format check, so that Dispose still releases the device if
                // Start throws further down.
                devices.Add((track, device));
                var format = device.WaveFormat;
                var floating = format.Encoding == WaveFormatEncoding.IeeeFloat
                    || format is WaveFormatExtensible extensible
                        && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
                // Float samples must be 32-bit and integer samples 16-bit, to match the two
                // readers below; any other format, 24-bit PCM for example, is refused with the
                // track's error.
                if (format.BitsPerSample != (floating ? 32 : 16))
                {
                    throw Failure(track);
                }
                var pcm = new Pcm(format.SampleRate);
                Action<byte[]> emit = frame => packet(track, frame);
                device.DataAvailable += (_, e) =>
                {
                    if (disposed) return;
                    var data = e.BufferSpan;
                    var width = format.BitsPerSample / 8;
                    // Each block holds one sample per channel, and the channels are averaged into
                    // one mono value. For stereo 16-bit audio, BlockAlign is 4 and width is 2, so
                    // channel 1 is read at offset + 2. A trailing partial block is skipped.
                    for (var offset = 0; offset + format.BlockAlign <= data.Length; offset += format.BlockAlign)
                    {
                        var sum = 0.0;
                        for (var channel = 0; channel < format.Channels; channel++)
                        {
                            var sample = data[(offset + channel * width)..];
                            sum += floating
                                ? BinaryPrimitives.ReadSingleLittleEndian(sample)
                                : BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768.0;
                        }
                        pcm.Add(sum / format.Channels, emit);
                    }
                };
                device.RecordingStopped += (_, _) =>
                {
                    if (!disposed) stopped(track);
                };
                if (track == "system")
                {
                    // Loopback delivers nothing while the output is quiet; playing silence keeps its packets flowing.
                    var silence = new WasapiOut();
                    silences.Add(silence);
                    silence.Init(new SilenceProvider(format));
                    silence.Play();
                }
                device.StartRecording();
            }
            catch (Exception error) when (error is not UserError)
            {
                throw Failure(track);
            }
        }
    }

    public void Dispose()
    {
        // Set first, so that late DataAvailable and RecordingStopped handlers return without
        // calling back into a torn-down owner.
        disposed = true;
        foreach (var (_, device) in devices)
        {
            device.Dispose();
        }
        devices.Clear();
        foreach (var silence in silences)
        {
            silence.Dispose();
        }
        silences.Clear();
    }

    public static async Task Check(IEnumerable<string> tracks, CancellationToken ct, int milliseconds)
    {
        using var capture = new AudioCapture();
        // The callbacks discard everything; the check only looks at whether each device is still
        // running after the delay.
        capture.Start(tracks, (_, _) => { }, _ => { });
        await Task.Delay(milliseconds, ct);
        foreach (var (track, device) in capture.devices)
        {
            if (device.CaptureState == CaptureState.Stopped) throw Failure(track);
        }
    }

    public static double Level(byte[] frame)
    {
        var rms = EchoDetector.Rms(frame, 0, frame.Length / 2);
        // Converts RMS to decibels and maps -42..0 dBFS onto 0..1. For example, RMS 0.1 is -20 dB,
        // and (-20 + 42) / 42 ≈ 0.52. Anything at or below -42 dB, or an RMS of zero, gives 0.
        return rms <= 0 ? 0 : Math.Clamp((20 * Math.Log10(rms) + 42) / 42, 0, 1);
    }

    public static async Task MeasureMicrophone(IProgress<double> progress, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the audio thread that calls
        // TrySetException.
        var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var capture = new AudioCapture();
        capture.Start(["microphone"], (_, frame) => progress.Report(Level(frame)),
            track => failed.TrySetException(Failure(track)));
        // WhenAny returns whichever task finished first, and the second await rethrows that task's
        // outcome. A stopped device therefore raises its UserError, cancellation raises a
        // cancellation exception, and 15 quiet seconds end normally.
        await await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(15), ct), failed.Task);
    }

    public static string DefaultMicrophone()
    {
        using var enumerator = new MMDeviceEnumerator();
        // When there is no default capture endpoint, a fixed message is returned instead of an
        // exception.
        if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Capture, Role.Console, out var device))
        {
            return "No microphone found";
        }
        using (device)
        {
            return device.FriendlyName;
        }
    }

    private static UserError Failure(string track) => track == "system"
        ? new("Computer audio could not be captured. Check your output device.")
        : new("The microphone could not be opened. Check Windows permissions.");
}
