namespace ValtaFen.Core.Tests;

public class ReadEventsTests
{
    private static readonly Guid Request = Guid.NewGuid();

    private static string Event(string type, Guid? id = null) =>
        $"data: {{\"requestID\":\"{id ?? Request}\",\"type\":\"{type}\"}}\n\n";

    private static async Task<List<string>> Read(string stream)
    {
        List<string> types = [];
        await foreach (var payload in Gateway.ReadEvents(new StringReader(stream), Request, CancellationToken.None))
        {
            types.Add(payload.Text("type"));
        }
        return types;
    }

    [Theory]
    [InlineData("completed")]
    [InlineData("error")]
    public async Task YieldsTheRequestEventsUntilItEnds(string end)
    {
        var stream = ": keep-alive\n\nevent: delta\r\n" + Event("delta").Replace("\n", "\r\n") + Event("delta") + Event(end) + Event("delta")
            + "data: {\n\n";
        Assert.Equal(["delta", "delta", end], await Read(stream));
    }

    [Theory]
    [InlineData("mismatch", "The response did not match the request.")]
    [InlineData("twice", "The response event was malformed.")]
    [InlineData("interrupted", "Response interrupted. Try again.")]
    [InlineData("large", "The response event was too large.")]
    public async Task RefusesEventsOutsideTheProtocol(string kind, string message)
    {
        var stream = Event("delta") + kind switch
        {
            "mismatch" => Event("completed", Guid.NewGuid()),
            "twice" => Event("delta").TrimEnd('\n') + "\n" + Event("completed"),
            "interrupted" => Event("delta"),
            _ => "data: \"" + new string('x', 128_000)
        };
        var error = await Assert.ThrowsAsync<UserError>(() => Read(stream));
        Assert.Equal(message, error.Message);
    }
}
