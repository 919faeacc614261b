namespace ValtaFen.Core;

// Decides which immutable segments may receive an unprompted opportunistic pass.
public sealed class AutomaticSchedule {
	public const int MaximumChecks = 10;
	public const int AutomaticContextMS = 180_000;
	public const int RequestedContextMS = 900_000;
	public const double QuietSeconds = 1.8;
	public const double SpacingSeconds = 15;

	private readonly HashSet<(Guid, int)> handled = [];
	/// <summary>
	/// Negative infinity means the first claim is never delayed by spacing.
	/// </summary>
	private double last = double.NegativeInfinity;

	public int Count { get; private set; }

	public double Earliest => last + SpacingSeconds;

	// Atomically reserve one processing slot for a revision boundary.
	public bool Claim(Segment segment, double now, double lastActivity) {
		// Allows at most 10 claims, 15 seconds apart, after 1.8 to 20 seconds of quiet. Add runs
		// last, so a rejected claim never marks the revision handled.
		if (Count >= MaximumChecks || now < Earliest || now - lastActivity < QuietSeconds || now - lastActivity > 20
			|| !handled.Add((segment.ID, segment.Revision))) return false;
		++Count;
		last = now;
		return true;
	}
}
