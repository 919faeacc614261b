/*
 * Builds and checks the links the app trades with sign-in, billing and referral flows. It creates
 * random tokens and SHA-256 challenges, and parses incoming custom-scheme links into AppLink
 * values. It also validates outside URLs against fixed origins and path shapes before they are
 * used. Parse returns null and CallbackCode returns null on any mismatch, while Login and
 * StripeSession throw UserError.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValtaFen.Core;

public static partial class Links
{
    public const string Scheme = "com.valtafen.desktop";
    public const string Redirect = $"{Scheme}:/auth/callback";
    public static readonly Uri HostedApi = new("https://hosted-api.example");
    public static readonly Uri Website = new("https://website.example");

    /// <summary>
    /// Forty-three base64url characters is the length RandomToken produces from 32 bytes.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex Token();
    [GeneratedRegex("^[a-z0-9_-]{3,40}$", RegexOptions.CultureInvariant)]
    private static partial Regex ReferralCode();

    /// <summary>
    /// The base64url form drops padding and swaps '+' and '/' for '-' and '_'.
    /// </summary>
    public static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(32));
    public static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static bool IsReferral(string? value) => value is not null && ReferralCode().IsMatch(value);
    /// <summary>
    /// Only a bare HTTPS origin is accepted: the path must be "/" and there must be no user info,
    /// query or fragment; the port is not limited.
    /// </summary>
    public static Uri? GatewayOrigin(string? text) => Uri.TryCreate(text, UriKind.Absolute, out var url)
        && url.Scheme == Uri.UriSchemeHttps && url.AbsolutePath == "/"
        && url.UserInfo.Length == 0 && url.Query.Length == 0 && url.Fragment.Length == 0 ? url : null;

    public static Uri? ProfileAvatar(string? text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
        && url.IsDefaultPort && url.UserInfo.Length == 0
        && (url.IdnHost == "googleusercontent.com" || url.IdnHost.EndsWith(".googleusercontent.com", StringComparison.Ordinal)) ? url : null;

    public static AppLink? Parse(string raw)
    {
        if (raw.Length > 2048 || raw.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || raw.Contains('#') || raw.Contains('\\'))
            return null;
        if (!raw.StartsWith(Scheme + ":/", StringComparison.OrdinalIgnoreCase)) return null;
        var query = raw.IndexOf('?');
        // The slice starts just after the colon, so "com.valtafen.desktop:/referral?code=abc"
        // gives path "/referral".
        var path = raw[(Scheme.Length + 1)..(query < 0 ? raw.Length : query)];
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (query >= 0) foreach (var pair in raw[(query + 1)..].Split('&'))
        {
            var part = pair.Split('=', 2);
            // A pair with no '=' or a repeated key rejects the whole link; '+' becomes a space
            // before percent-decoding, and "a=b=c" yields key "a" with value "b=c".
            if (part.Length != 2 || !parameters.TryAdd(part[0], Uri.UnescapeDataString(part[1].Replace('+', ' '))))
                return null;
        }
        return path switch
        {
            "/auth/callback" when parameters.Count == 2
                && parameters.TryGetValue("code", out var c) && parameters.TryGetValue("state", out var s)
                && Token().IsMatch(c) && Token().IsMatch(s) => new AppLink(path, parameters),
            "/billing/return" when query < 0 => new AppLink(path, parameters),
            "/auth/start" when parameters.Keys.All(key => key is "provider" or "email") => new AppLink(path, parameters),
            "/referral" when parameters.Count == 1 && parameters.TryGetValue("code", out var code) && IsReferral(code)
                => new AppLink(path, parameters),
            _ => null
        };
    }

    /// <summary>
    /// Expects a link that Parse accepted for the callback path, which ensures the state and code
    /// keys exist. The path test runs first so those keys are not read otherwise. The state is
    /// compared in fixed time.
    /// </summary>
    public static string? CallbackCode(AppLink link, string state, DateTimeOffset expires, DateTimeOffset now) =>
        link.Path != "/auth/callback" || expires <= now
        || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(link.Query["state"]), Encoding.ASCII.GetBytes(state))
            ? null : link.Query["code"];

    /// <summary>
    /// Only scheme, host and port are compared; the path is left to callers.
    /// </summary>
    public static bool IsOrigin(Uri url, Uri origin) =>
        url.IsAbsoluteUri && url.Scheme == origin.Scheme && url.IdnHost == origin.IdnHost && url.Port == origin.Port
        && url.UserInfo.Length == 0 && !url.OriginalString.Contains('\\')
        && !url.OriginalString.Any(char.IsControl);

    public static Uri Login(string value, Uri origin, Guid transaction)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || !IsOrigin(url, origin) || url.AbsolutePath != "/login"
            || url.Fragment.Length != 0 || url.Query.TrimStart('?').Split('&').Count(part => part.StartsWith("transaction=", StringComparison.Ordinal)) != 1
            || !url.Query.TrimStart('?').Split('&').Contains("transaction=" + transaction))
            throw new UserError("The sign-in address could not be verified.");
        return url;
    }

    public static Uri StripeSession(string value, bool checkout, bool testMode)
    {
        var origin = new Uri(checkout ? "https://checkout.stripe.com" : "https://billing.stripe.com");
        var prefix = testMode ? "test_" : "live_";
        // Checkout needs a /c/pay/cs_ path. The billing portal accepts a /p/session/ path or a
        // query of exactly ?secret= followed by a token, in each case with the live_ or test_
        // prefix.
        if (Uri.TryCreate(value, UriKind.Absolute, out var url) && IsOrigin(url, origin) && !value.Any(char.IsWhiteSpace)
            && (checkout && HasSessionToken(url.AbsolutePath, "/c/pay/cs_" + prefix)
                || !checkout && (HasSessionToken(url.AbsolutePath, "/p/session/" + prefix)
                    || url.AbsolutePath == "/p/session" && HasSessionToken(url.Query, "?secret=" + prefix))))
            return url;
        throw new UserError("The requested billing page could not be verified. No link was opened.");
    }
    /// <summary>
    /// The token after the prefix must be non-empty and contain only ASCII letters, digits, '-' or
    /// '_'.
    /// </summary>
    private static bool HasSessionToken(string input, string prefix) =>
        input.Length > prefix.Length && input.StartsWith(prefix, StringComparison.Ordinal)
        && input[prefix.Length..].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
