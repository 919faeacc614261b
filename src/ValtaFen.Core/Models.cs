/*
 * Immutable records for a profile, modes with attached named text files, and a captured image
 * context.
 */
using System;
using System.Collections.Generic;

namespace ValtaFen.Core;

public sealed record Profile(string Role = "", string Experience = "", string JobDescription = "");

public sealed record ModeFile(string Name, string Text);

public sealed record Mode(string ID, string Name, string Icon, string Instructions, List<ModeFile> Files)
{
    /// <summary>
    /// Builds an anonymous object with only Name, Instructions and Files, leaving out ID and Icon.
    /// </summary>
    public object Context() => new { Name, Instructions, Files };
}

public sealed record ImageContext(string Png, DateTimeOffset CapturedAt, Guid ContextID);
