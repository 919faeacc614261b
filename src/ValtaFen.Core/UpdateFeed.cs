/*
 * Describes one Windows release entry; DownloadUri yields a site URL only for a strictly newer
 * three-part version built for the caller's x64 or arm64 architecture, with a matching file name,
 * plausible size and 64-hex-digit SHA-256.
 */
using System.Text.RegularExpressions;

namespace ValtaFen.Core;

public sealed partial record UpdateRelease(string Version, string Architecture, string File, string Sha256, long Bytes)
{
    public const string Feed = "/updates/windows/releases.json";

    [GeneratedRegex("\\A[a-fA-F0-9]{64}\\z")]
    private static partial Regex Digest();

    public Uri? DownloadUri(string currentVersion, string architecture)
    {
        if (!System.Version.TryParse(currentVersion, out var current) ||
            !System.Version.TryParse(Version, out var release) || release <= current ||
            release.Build < 0 || release.Revision >= 0 || Architecture != architecture ||
            (architecture != "x64" && architecture != "arm64") || File != $"ValtaFen-{release}-Windows-{architecture}.exe" ||
            Bytes is < 100_000 or > 350_000_000 || Sha256 is null || !Digest().IsMatch(Sha256))
            return null;
        return new Uri(Links.Website, "/updates/windows/" + File);
    }
}
