/*
 * Exception whose message is shown to users, with an optional code.
 */
namespace ValtaFen.Core;

public sealed class UserError(string message, string? code = null) : Exception(message)
{
    public string? Code { get; } = code;
}
