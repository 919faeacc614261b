namespace ValtaFen.Core.Tests;

public class UpdateReleaseTests
{
    private static readonly string Digest = new string('a', 32) + new string('F', 32);

    [Fact]
    public void NewerValidReleaseGivesItsDownload()
    {
        var release = new UpdateRelease("1.3.0", "arm64", "ValtaFen-1.3.0-Windows-arm64.exe", Digest, 100_000);
        Assert.Equal(new Uri("https://website.example/updates/windows/ValtaFen-1.3.0-Windows-arm64.exe"),
            release.DownloadUri("1.2.9", "arm64"));
    }

    [Theory]
    [InlineData("1.3.0", "1.3.0", "x64", "x64", "ValtaFen-1.3.0-Windows-x64.exe", 1_000_000, 64)]
    [InlineData("1.3.0", "version", "x64", "x64", "ValtaFen-1.3.0-Windows-x64.exe", 1_000_000, 64)]
    [InlineData("1.3", "1.2.0", "x64", "x64", "ValtaFen-1.3-Windows-x64.exe", 1_000_000, 64)]
    [InlineData("1.3.0.1", "1.2.0", "x64", "x64", "ValtaFen-1.3.0.1-Windows-x64.exe", 1_000_000, 64)]
    [InlineData("1.3.0", "1.2.0", "arm64", "x64", "ValtaFen-1.3.0-Windows-x64.exe", 1_000_000, 64)]
    [InlineData("1.3.0", "1.2.0", "x86", "x86", "ValtaFen-1.3.0-Windows-x86.exe", 1_000_000, 64)]
    [InlineData("1.3.0", "1.2.0", "x64", "x64", "../ValtaFen-1.3.0-Windows-x64.exe", 1_000_000, 64)]
    [InlineData("1.3.0", "1.2.0", "x64", "x64", "ValtaFen-1.3.0-Windows-x64.exe", 99_999, 64)]
    [InlineData("1.3.0", "1.2.0", "x64", "x64", "ValtaFen-1.3.0-Windows-x64.exe", 350_000_001, 64)]
    [InlineData("1.3.0", "1.2.0", "x64", "x64", "ValtaFen-1.3.0-Windows-x64.exe", 1_000_000, 63)]
    public void OtherReleasesGiveNoDownload(string version, string current, string architecture, string machine,
        string file, long bytes, int digestLength)
    {
        var digest = (Digest + Digest)[..digestLength];
        Assert.Null(new UpdateRelease(version, architecture, file, digest, bytes).DownloadUri(current, machine));
    }
}
