namespace ValtaFen.Core.Tests;

public class LinksTests
{
    private const string Code = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNO-_";
    private const string State = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFG";
    private const string Callback = $"com.valtafen.desktop:/auth/callback?code={Code}&state={State}";

    [Theory]
    [InlineData(Callback, "/auth/callback", "code", Code)]
    [InlineData("COM.ValtaFen.Desktop:/billing/return", "/billing/return", null, null)]
    [InlineData("com.valtafen.desktop:/auth/start?provider=google&email=a%40b.example", "/auth/start", "email", "a@b.example")]
    [InlineData("com.valtafen.desktop:/referral?code=creator_1-x", "/referral", "code", "creator_1-x")]
    public void ParseAcceptsEachPath(string raw, string path, string? key, string? value)
    {
        var link = Links.Parse(raw);
        Assert.NotNull(link);
        Assert.Equal(path, link.Path);
        if (key is not null)
        {
            Assert.Equal(value, link.Query[key]);
        }
    }

    [Theory]
    [InlineData("https:/auth/callback?code=" + Code + "&state=" + State)]
    [InlineData("com.valtafen.desktop:/auth/start?provider=google#top")]
    [InlineData("com.valtafen.desktop:/auth/start?email=a\u0007")]
    [InlineData("com.valtafen.desktop:/auth/start?email=a b")]
    [InlineData("com.valtafen.desktop:/auth/start?email=a\\b")]
    [InlineData("com.valtafen.desktop:/auth/start?provider=a&provider=b")]
    [InlineData("com.valtafen.desktop:/auth/start?provider")]
    [InlineData("com.valtafen.desktop:/auth/start?next=x")]
    [InlineData("com.valtafen.desktop:/auth/callback?code=" + Code + "x&state=" + State)]
    [InlineData("com.valtafen.desktop:/auth/callback?code=" + Code + "&state=0123456789abcdefghijklmnopqrstuvwxyzABCDE.")]
    [InlineData("com.valtafen.desktop:/auth/callback?code=" + Code)]
    [InlineData("com.valtafen.desktop:/billing/return?session=1")]
    [InlineData("com.valtafen.desktop:/referral?code=AB")]
    [InlineData("com.valtafen.desktop:/referral?code=abc&from=x")]
    [InlineData("com.valtafen.desktop:/settings")]
    public void ParseRefusesLinksOutsideTheRules(string raw)
    {
        Assert.Null(Links.Parse(raw));
    }

    [Fact]
    public void ParseRefusesOverlongLinks()
    {
        Assert.Null(Links.Parse("com.valtafen.desktop:/auth/start?email=" + new string('a', 2048)));
    }

    [Theory]
    [InlineData(Callback, State, 60, Code)]
    [InlineData(Callback, Code, 60, null)]
    [InlineData(Callback, State, 0, null)]
    [InlineData("com.valtafen.desktop:/referral?code=abc", State, 60, null)]
    public void CallbackCodeNeedsItsStateBeforeExpiry(string raw, string state, int seconds, string? expected)
    {
        var now = DateTimeOffset.UnixEpoch.AddDays(1);
        Assert.Equal(expected, Links.CallbackCode(Links.Parse(raw)!, state, now.AddSeconds(seconds), now));
    }

    private static readonly Guid Transaction = new("6f9619ff-8b86-d011-b42d-00c04fc964ff");
    private static readonly Uri Gateway = new("https://gateway.example");

    [Fact]
    public void LoginAcceptsTheGatewayPageOfTheTransaction()
    {
        var value = $"https://gateway.example/login?lang=en&transaction={Transaction}";
        Assert.Equal(new Uri(value), Links.Login(value, Gateway, Transaction));
    }

    [Theory]
    [InlineData("https://other.example/login?transaction={0}")]
    [InlineData("https://gateway.example:8443/login?transaction={0}")]
    [InlineData("http://gateway.example/login?transaction={0}")]
    [InlineData("https://user@gateway.example/login?transaction={0}")]
    [InlineData("https://gateway.example/logout?transaction={0}")]
    [InlineData("https://gateway.example/login?transaction={0}#x")]
    [InlineData("https://gateway.example/login?transaction={0}&transaction={0}")]
    [InlineData("https://gateway.example/login?transaction=00000000-0000-0000-0000-000000000000")]
    public void LoginRefusesOtherAddresses(string format)
    {
        Assert.Throws<UserError>(() => Links.Login(string.Format(format, Transaction), Gateway, Transaction));
    }

    [Theory]
    [InlineData("https://checkout.stripe.com/c/pay/cs_live_a1-B_2", true, false)]
    [InlineData("https://checkout.stripe.com/c/pay/cs_test_a1", true, true)]
    [InlineData("https://billing.stripe.com/p/session/live_a1", false, false)]
    [InlineData("https://billing.stripe.com/p/session?secret=test_a1", false, true)]
    public void StripeSessionAcceptsCheckoutAndPortalForms(string value, bool checkout, bool testMode)
    {
        Assert.Equal(new Uri(value), Links.StripeSession(value, checkout, testMode));
    }

    [Theory]
    [InlineData("https://checkout.stripe.com/c/pay/cs_test_a1", true, false)]
    [InlineData("https://billing.stripe.com/p/session/live_a1", false, true)]
    [InlineData("https://billing.stripe.com/c/pay/cs_live_a1", true, false)]
    [InlineData("http://checkout.stripe.com/c/pay/cs_live_a1", true, false)]
    [InlineData("https://checkout.stripe.com/c/pay/cs_live_", true, false)]
    [InlineData("https://checkout.stripe.com/c/pay/cs_live_a1/next", true, false)]
    [InlineData("https://billing.stripe.com/p/session?secret=live_a1&next=x", false, false)]
    public void StripeSessionRefusesOtherPages(string value, bool checkout, bool testMode)
    {
        Assert.Throws<UserError>(() => Links.StripeSession(value, checkout, testMode));
    }

    [Theory]
    [InlineData("https://gateway.example", true)]
    [InlineData("http://gateway.example", false)]
    [InlineData("https://gateway.example/v1", false)]
    [InlineData("https://user:pass@gateway.example", false)]
    [InlineData("https://gateway.example/?a=1", false)]
    [InlineData("https://gateway.example/#a", false)]
    [InlineData(null, false)]
    public void GatewayOriginIsABareHttpsOrigin(string? text, bool valid)
    {
        Assert.Equal(valid, Links.GatewayOrigin(text) is not null);
    }

    [Theory]
    [InlineData("https://lh3.googleusercontent.com/a/photo", true)]
    [InlineData("https://googleusercontent.com/a", true)]
    [InlineData("http://lh3.googleusercontent.com/a", false)]
    [InlineData("https://lh3.googleusercontent.com:8443/a", false)]
    [InlineData("https://user@lh3.googleusercontent.com/a", false)]
    [InlineData("https://evilgoogleusercontent.com/a", false)]
    [InlineData(null, false)]
    public void ProfileAvatarComesFromGoogleOverHttps(string? text, bool valid)
    {
        Assert.Equal(valid, Links.ProfileAvatar(text) is not null);
    }

    [Theory]
    [InlineData("a_b-9", true)]
    [InlineData("ab", false)]
    [InlineData(null, false)]
    public void IsReferralAcceptsShortLowercaseCodes(string? value, bool expected)
    {
        Assert.Equal(expected, Links.IsReferral(value));
    }
}
