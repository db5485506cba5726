namespace TalroVia.Domain.Sales;

/// <summary>
/// How long a held order has been sitting, for the order monitor's caution flag.
/// </summary>
/// <remarks>
/// The monitor UI is presentation only; keeping the arithmetic here lets it be proven without a UI run.
/// </remarks>
public static class OpenOrderAge
{
	/// <summary>
	/// Elapsed time from a UTC instant to "now", never negative.
	/// Both arguments are UTC; the caller owns the choice of clock, since a test needs to hold
	/// it still rather than read `DateTimeOffset.UtcNow` here directly.
	/// </summary>
	public static TimeSpan Elapsed(DateTimeOffset heldAtUtc, DateTimeOffset nowUtc)
	{
		// Subtracting DateTimeOffset values compares the instants, so differing offsets still give
		// the true interval.
		TimeSpan since = nowUtc - heldAtUtc;

		// A held time after now, such as from clock skew, reads as zero rather than a negative
		// age.
		return since < TimeSpan.Zero ? TimeSpan.Zero : since;
	}

	/// <summary>
	/// Has `elapsed` crossed the caution threshold?
	/// A non-positive threshold never flags — every row would otherwise fire immediately,
	/// drowning the one thing this exists to show.
	/// </summary>
	public static bool IsCaution(TimeSpan elapsed, TimeSpan cautionAfter)
		=> cautionAfter > TimeSpan.Zero && elapsed >= cautionAfter;
}
