/*
 * Holds device sign-in tokens, plus a stored copy with its origin and expiry time.
 */
namespace ValtaFen.Core;

public sealed record Device(string AccessToken, string RefreshToken, string UserID, string DeviceID, int ExpiresIn, bool Fixture);

public sealed record StoredDevice(Device Device, string Origin, DateTimeOffset Expires);
