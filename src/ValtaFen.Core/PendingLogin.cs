namespace ValtaFen.Core;

/// <summary>
/// A sign-in that has been started but not yet completed.
/// </summary>
///
/// <param name="Transaction">
/// The identifier of this sign-in attempt.
/// </param>
///
/// <param name="Installation">
/// The installation the sign-in was dispatched for.
/// </param>
///
/// <param name="State">
/// The opaque reference carried in the callback.
/// </param>
///
/// <param name="Verifier">
/// The code verifier issued for this attempt.
/// </param>
///
/// <param name="Expires">
/// When the attempt stops being valid.
/// </param>
public sealed record PendingLogin(
    Guid Transaction,
    Guid Installation,
    string State,
    string Verifier,
    DateTimeOffset Expires);
