/*
 * Defines a parsed app link: its path and its decoded query parameters.
 */
namespace ValtaFen.Core;

public sealed record AppLink(string Path, IReadOnlyDictionary<string, string> Query);
