using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Windows;
using ValtaFen.Core;
namespace ValtaFen.Windows;
internal static class Program
{
    [STAThread] static int Main(string[] args)
    {
        try
        {
            // Only a single argument that Links.Parse accepts is kept as the launch link. Any
            // other arguments become an empty string, so the normal startup screen is shown.
            var callback = args.Length == 1 && Links.Parse(args[0]) != null ? args[0] : "";
            using var instance = new Instance();
            // A second copy hands its link to the running copy and exits with 0, sending an empty
            // line when there is no link. If it cannot connect within the timeout, the exception
            // reaches the catch below.
            if (!instance.Primary) { instance.Forward(callback).GetAwaiter().GetResult(); return 0; }
            // Closing the last window does not end the process; it keeps running until Shutdown is
            // called explicitly.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Theme.xaml", UriKind.Relative) });
            using var http = Gateway.CreateClient();
            var machine = new Storage(Path.Combine(Storage.Root, "Device"));
            // A stored gateway origin is used only when Links.GatewayOrigin accepts it; otherwise
            // the hosted API is used.
            var api = Links.GatewayOrigin(machine.Read<string>("gateway-origin")) ?? Links.HostedApi;
            // The separate website is used only with the hosted API. A custom gateway also serves
            // as its own web origin.
            var web = api == Links.HostedApi ? Links.Website : api;
            app.Startup += async (_, _) =>
            {
                var model = new Workspace(app.Dispatcher, http, api, web, machine);
                var desktop = new Desktop(app, model, machine, http);
                // Links arrive on a pool thread. BeginInvoke moves each one to the UI thread
                // before Handle runs.
                instance.Serve(raw => app.Dispatcher.BeginInvoke(() => desktop.Handle(raw)));
                app.SessionEnding += (_, _) => model.Shutdown();
                // A launch link is handled instead of showing the startup screen, not in addition
                // to it.
                if (callback.Length > 0) await desktop.Handle(callback);
                else desktop.ShowStartup();
            };
            return app.Run();
        }
        catch
        {
            // Every startup failure ends here, including a failed hand-off to the running copy,
            // and Main returns exit code 1.
            MessageBox.Show("ValtaFen could not start. Close any running copy and try again.", "ValtaFen startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
/// <summary>
/// Holds the single-instance mutex and the pipe through which later copies pass their launch link
/// to the first one.
/// </summary>
internal sealed class Instance : IDisposable
{
    // One copy per user in this Windows session; only pipes of this user are trusted in either direction.
    readonly string name = "ValtaFen-" + WindowsIdentity.GetCurrent().User!.Value + "-" + System.Diagnostics.Process.GetCurrentProcess().SessionId;
    readonly Mutex mutex; readonly CancellationTokenSource stop = new();
    const System.IO.Pipes.PipeOptions Options = System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly;
    /// <summary>
    /// With initial ownership requested, this copy owns the mutex only if it created it. Primary
    /// records that, and Dispose releases the mutex only in that case.
    /// </summary>
    public Instance() { mutex = new Mutex(true, @"Local\" + name, out var created); Primary = created; }
    public bool Primary { get; }
    public async Task Forward(string link)
    {
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", name, System.IO.Pipes.PipeDirection.Out, Options);
        await pipe.ConnectAsync(10_000);
        // Declared after the pipe, so the writer is disposed first and flushes the line while the
        // pipe is still open.
        using var writer = new StreamWriter(pipe);
        await writer.WriteLineAsync(link);
    }
    /// <summary>
    /// Accepts one client at a time, reading one line per connection on a new pipe each time.
    /// Cancelling stop in Dispose ends the wait and the loop.
    /// </summary>
    public void Serve(Action<string> receive) => Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            using var pipe = new System.IO.Pipes.NamedPipeServerStream(name, System.IO.Pipes.PipeDirection.In, 1,
                System.IO.Pipes.PipeTransmissionMode.Byte, Options);
            await pipe.WaitForConnectionAsync(stop.Token);
            // An empty line is delivered as "". A client that closes without writing delivers
            // nothing. A broken connection is ignored and the loop waits for the next client.
            try { if (await new StreamReader(pipe).ReadLineAsync(stop.Token) is { } link) receive(link); }
            catch (IOException) { }
        }
    });
    public void Dispose()
    {
        stop.Cancel();
        // ReleaseMutex throws unless it is called on the owning thread. Main creates and disposes
        // this object on the same thread.
        if (Primary) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
/// <summary>
/// Stores each key as JSON in its own file, encrypted with DPAPI for the current Windows user.
/// </summary>
internal sealed class Storage : IProtectedStore
{
    const int MaxFile = 32_000_000; string directory;
    public Storage(string directory) => this.directory = directory;
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValtaFen", "Data");
    /// <summary>
    /// Binds each ciphertext to its folder and key, so a file moved to another key or account fails
    /// to decrypt. Example: "ValtaFen.Windows.v1|Device|gateway-origin".
    /// </summary>
    byte[] Entropy(string name) => System.Text.Encoding.UTF8.GetBytes("ValtaFen.Windows.v1|" + Path.GetRelativePath(Root, directory) + "|" + name);
    public static Storage ForAccount(Uri origin, string user)
    {
        // The same origin and user always map to the same folder, named by 64 hex characters, so
        // no user text appears in the path.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin.AbsoluteUri + "|" + user));
        return new Storage(Path.Combine(Root, "Accounts", Convert.ToHexString(hash)));
    }
    string FileFor(string name)
    {
        // Only ASCII letters, digits, '-' and '_' are allowed, so a key can never hold separators
        // or dots that reach outside the folder.
        if (name.Length == 0 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("Invalid storage key.", nameof(name));
        return Path.Combine(directory, name + ".sealed");
    }
    public T? Read<T>(string name)
    {
        var path = FileFor(name);
        if (!File.Exists(path)) return default;
        // The size is checked before reading, so a file over 32,000,000 bytes is never loaded.
        if (new FileInfo(path).Length > MaxFile) throw new UserError("Local data is too large to open.");
        var clear = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(name),
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The plaintext is zeroed whether deserializing succeeds or throws.
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(clear, Wire.Json); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); }
    }
    public void Write<T>(string name, T value)
    {
        var path = FileFor(name); Directory.CreateDirectory(directory);
        // The temporary file sits beside the target, so the move stays on one volume and a reader
        // sees either the old file or the complete new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var clear = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);
        try
        {
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(clear, Entropy(name), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            if (protectedBytes.Length > MaxFile) throw new UserError("Local data is too large to save.");
            using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Data is flushed to disk before the rename, so the replaced file never points at
            // unwritten data.
            stream.Write(protectedBytes); stream.Flush(flushToDisk: true);
            File.Move(temporary, path, overwrite: true);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); File.Delete(temporary); }
    }
    /// <summary>
    /// File.Delete ignores a missing file but throws if its folder is missing, hence the folder
    /// check.
    /// </summary>
    public void Delete(string name) { if (Directory.Exists(directory)) File.Delete(FileFor(name)); }
    /// <summary>
    /// A Guid's default text form uses only hex digits and hyphens, so it passes the key check.
    /// </summary>
    public void Save(Session session) => Write("session-" + session.ID.ToString(), session);
    public void Delete(Guid id) => Delete("session-" + id.ToString());
    public Session? Load(Guid id) => Read<Session>("session-" + id.ToString());
    public void Clear()
    {
        if (!Directory.Exists(directory)) return;
        Directory.Delete(directory, recursive: true);
    }
    /// <summary>
    /// Returns sessions newest first. Records that read as null or are older than the given number
    /// of days are deleted as a side effect.
    /// </summary>
    public Session[] History(int days)
    {
        if (!Directory.Exists(directory)) return Array.Empty<Session>();
        var expires = DateTimeOffset.UtcNow.AddDays(-days);
        return Directory.EnumerateFiles(directory, "session-*.sealed")
            .Select(Path.GetFileNameWithoutExtension).Where(name => name is not null)
            .Select(name =>
            {
                var record = Read<Session>(name!);
                if (record is not null && record.Created >= expires) return record;
                Delete(name!);
                return null;
            }).OfType<Session>().OrderByDescending(record => record.Created).ToArray();
    }
}
/// <summary>
/// Parameter defaults fill in any value that is missing from stored JSON.
/// </summary>
internal sealed record Preferences(string Locale = "en", bool Onboarded = false);
internal sealed record AccountPreferences(
    string ActiveMode = "general",
    bool Automatic = true,
    bool Microphone = true,
    bool ComputerAudio = true,
    bool AudioConsent = false,
    bool SaveHistory = true,
    int Retention = 30,
    double Opacity = .94,
    bool Privacy = false,
    bool Compact = false,
    string OutputLanguage = "",
    string TranscriptionLanguage = "auto",
    string DisplayName = "",
    bool ShowTaskbar = false,
    string Appearance = "dark",
    string[]? RecentModes = null);
