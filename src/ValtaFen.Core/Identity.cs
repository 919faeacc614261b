namespace ValtaFen.Core;

/// <summary>
/// The signed-in identity the engine holds for an installation.
/// </summary>
///
/// <param name="UserID">
/// The engine's stable user identifier.
/// </param>
///
/// <param name="Profile">
/// What the identity provider granted.
/// </param>
public sealed record Identity(string UserID, IdentityProfile Profile);

/// <summary>
/// Who the identity provider granted and, where the engine sends it, the
/// claimed profile picture.
/// </summary>
///
/// <param name="Name">What the identity provider claimed for them.</param>
/// <param name="Email">What the identity provider claimed for them.</param>
/// <param name="Provider">The provider the person signed in with.</param>
/// <param name="AvatarURL">
/// The profile picture, or <see langword="null"/> when none was supplied.
/// </param>
public sealed record IdentityProfile(
    string Name,
    string Email,
    string Provider,
    string? AvatarURL = null);

/// <summary>
/// The plan and usage allowance for the active identity.
/// </summary>
public sealed record Capacity(
    string Plan,
    bool ScreenPrivacy,
    int SecondsUsed,
    int SecondsLimit,
    int AssistsUsed,
    int AssistsLimit,
    int? FreeMeetingsRemaining,
    int SessionLimit = 0);

/// <summary>
/// One price from the billing catalogue.
/// </summary>
public sealed record BillingPrice(
    string ID,
    string Plan,
    string Name,
    int Amount,
    string Currency,
    string Interval);
