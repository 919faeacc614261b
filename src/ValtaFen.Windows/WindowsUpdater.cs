/*
 * Checks a release feed for a build that offers a download for this app version and process
 * architecture, then downloads, verifies and starts its installer. Check fills Release, which
 * Launch then reads. Both raise Changed when they finish, so observers can refresh after Checking
 * or Updating clears. Launch streams the installer into a fresh folder while counting and hashing
 * its bytes. It then requires the file's signer key hash, which Publisher gets through
 * WinVerifyTrust and the WTHelper calls, to equal the running executable's; the folder is deleted
 * unless the installer starts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ValtaFen.Core;

namespace ValtaFen.Windows;

sealed class WindowsUpdater(HttpClient http)
{
    public event Action? Changed;
    public UpdateRelease? Release { get; private set; }
    public bool Updating { get; private set; }
    public bool Checking { get; private set; }
    /// <summary>
    /// Lower-cased architecture name, such as "x64" or "arm64", passed to DownloadUri so only
    /// releases with a matching download survive.
    /// </summary>
    static string Architecture => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    public async Task Check()
    {
        // Skipped while a check or an install runs, so Release does not change while Launch is
        // using it.
        if (Checking || Updating) return;
        Checking = true;
        try
        {
            // One 15-second budget covers the request, the buffering and the JSON parse, since
            // each gets the same token.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await http.GetAsync(new Uri(Links.Website,
                UpdateRelease.Feed), HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // A missing feed clears Release instead of throwing, so no update is offered.
            if (response.StatusCode == HttpStatusCode.NotFound) { Release = null; return; }
            response.EnsureSuccessStatusCode();
            // A body larger than 32 KiB makes buffering throw, which bounds how much feed text is
            // parsed.
            await response.Content.LoadIntoBufferAsync(32 * 1024, deadline.Token);
            // A null array or no matching entry leaves Release null. A malformed version string
            // makes Version.Parse throw, and the finally still resets Checking.
            Release = (await response.Content.ReadFromJsonAsync<UpdateRelease[]>(Wire.Json, deadline.Token))?
                .Where(item => item?.DownloadUri(Desktop.Version, Architecture) is not null)
                .MaxBy(item => Version.Parse(item.Version));
        }
        finally { Checking = false; Changed?.Invoke(); }
    }

    public async Task Launch()
    {
        // Without a checked release and a download URL, nothing happens and Changed is not raised.
        if (Updating || Release is not { } release || release.DownloadUri(Desktop.Version, Architecture) is not { } url) return;
        Updating = true;
        // Each attempt gets its own folder, so FileMode.CreateNew below cannot collide with an
        // earlier download.
        var directory = Path.Combine(Storage.Root, "Updates", Guid.NewGuid().ToString("N"));
        var installer = Path.Combine(directory, release.File);
        // The finally deletes the folder only while this is false, because the started installer
        // lives in that folder.
        var started = false;
        try
        {
            var runningPath = Environment.ProcessPath
                ?? throw new UserError("ValtaFen could not verify the current installation.");
            // The running executable's signer key hash is the identity every update must match.
            // Publisher runs on the thread pool because the trust check blocks.
            var identity = await Task.Run(() => Publisher(runningPath)) ??
                           throw new UserError("Install a signed ValtaFen release before using in-app updates.");
            Directory.CreateDirectory(directory);
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(4));
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            // A Content-Length that disagrees with the feed fails early. An absent header is
            // allowed, because the loop below still enforces the size.
            if (response.Content.Headers.ContentLength is { } length && length != release.Bytes)
                throw new UserError("The update size did not match the release feed.");
            // The inner braces dispose the response stream and the output file before the
            // installer is reopened for reading.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            {
                await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
                await using var output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
                var buffer = new byte[64 * 1024];
                long total = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    total += count;
                    // Stops as soon as the stream passes the expected size, so an oversized body
                    // never fully lands on disk.
                    if (total > release.Bytes) throw new UserError("The update exceeded its expected size.");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
                }
                // Both the exact length and the SHA-256 must match. The feed hash is hex text, so
                // 64 hex digits decode to the 32 hash bytes.
                if (total != release.Bytes || !CryptographicOperations.FixedTimeEquals(
                        hash.GetHashAndReset(), Convert.FromHexString(release.Sha256)))
                    throw new UserError("The update checksum did not match.");
            }
            // Read-only sharing keeps other writers out between verification and launch, since
            // this handle stays open until the try ends.
            using var file = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!await Task.Run(() =>
                    FileVersionInfo.GetVersionInfo(installer) is { ProductName: "ValtaFen" } info &&
                    Publisher(installer) is { } other &&
                    CryptographicOperations.FixedTimeEquals(identity, other) &&
                    info.ProductVersion == release.Version))
                throw new UserError("The update could not be verified as a ValtaFen release.");
            using var process = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })
                         ?? throw new UserError("Windows could not open the update installer.");
            started = true;
        }
        finally { Updating = false; if (!started && Directory.Exists(directory)) Directory.Delete(directory, true); Changed?.Invoke(); }
    }

    /// <summary>
    /// Returns the SHA-256 of the first signer certificate's subject public key info. It returns
    /// null if verification fails or any lookup yields zero. Hashing the key rather than the whole
    /// certificate lets a renewed certificate with the same key still match.
    /// </summary>
    static byte[]? Publisher(string path)
    {
        // Runs without UI and checks revocation over the chain except the root. The state it opens
        // is closed later with CloseAction.
        const uint TrustSuccess = 0, RevocationChainExcludeRoot = 128, RevokeWholeChain = 1, VerifyAction = 1, ChoiceFile = 1, NoUi = 2, CloseAction = 2;
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        var pathPointer = Marshal.StringToHGlobalUni(path);
        // Both unmanaged blocks are freed in the outer finally, after the close call has run.
        var subjectPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileSubject>());
        try
        {
            Marshal.StructureToPtr(new FileSubject
            {
                Size = Marshal.SizeOf<FileSubject>(), Path = pathPointer,
            }, subjectPointer, false);
            var data = new TrustOptions
            {
                Size = Marshal.SizeOf<TrustOptions>(),
                Ui = NoUi, Revocation = RevokeWholeChain, Choice = ChoiceFile, Subject = subjectPointer,
                Action = VerifyAction, Flags = RevocationChainExcludeRoot,
            };
            try
            {
                if (WinVerifyTrust(-1, action, ref data) != TrustSuccess || data.State == 0) return null;
                var provider = WTHelperProvDataFromStateData(data.State);
                if (provider == 0) return null;
                var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
                if (signer == 0) return null;
                var providerCertificate = WTHelperGetProvCertFromChain(signer, 0);
                if (providerCertificate == 0) return null;
                var certificatePointer = Marshal.PtrToStructure<ProviderCertificate>(providerCertificate).Context;
                if (certificatePointer == 0) return null;
                var certificate = Marshal.PtrToStructure<CertificateContext>(certificatePointer);
                // Length is capped at one million bytes before the copy buffer is allocated.
                if (certificate.Encoded == 0 || certificate.Length is < 1 or > 1_000_000) return null;
                var encoded = new byte[certificate.Length];
                Marshal.Copy(certificate.Encoded, encoded, 0, encoded.Length);
                using var signing = X509CertificateLoader.LoadCertificate(encoded);
                return SHA256.HashData(signing.PublicKey.ExportSubjectPublicKeyInfo());
            }
            finally
            {
                // Closes the verification state on every path after the first call, including
                // early returns and a failed verification.
                data.Action = CloseAction;
                _ = WinVerifyTrust(-1, action, ref data);
            }
        }
        catch (CryptographicException) { return null; }
        finally { Marshal.FreeHGlobal(subjectPointer); Marshal.FreeHGlobal(pathPointer); }
    }

    /// <summary>
    /// Field order and types must follow the native structure passed by reference to
    /// WinVerifyTrust; reordering them would corrupt the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct TrustOptions
    {
        public int Size; public IntPtr PolicyCallback, SipData; public uint Ui, Revocation, Choice;
        public IntPtr Subject; public uint Action; public IntPtr State, Url; public uint Flags, Context; public IntPtr Signature;
    }
    [StructLayout(LayoutKind.Sequential)] private struct FileSubject
    {
        public int Size; public IntPtr Path, File, KnownSubject;
    }
    /// <summary>
    /// Only the leading fields are declared, so PtrToStructure copies just the prefix that holds
    /// the values read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ProviderCertificate { public uint Size; public IntPtr Context; }
    [StructLayout(LayoutKind.Sequential)] private struct CertificateContext
    {
        public uint Encoding; public IntPtr Encoded; public int Length;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr window, in Guid action, ref TrustOptions data);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint index);
}
