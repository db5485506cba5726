namespace TalroVia.Application.Printing;

/// <summary>Result of a print attempt; never thrown because a lost ticket must not end a sale.</summary>
public readonly record struct PrintOutcome(bool Succeeded, PrintFailureReason Reason, string Detail)
{
	public static PrintOutcome Success
	{
		get;
	} = new(true, PrintFailureReason.None, string.Empty);

	/// <summary>
	/// A null detail becomes an empty string, so Detail is never null from this factory.
	/// </summary>
	public static PrintOutcome Failed(PrintFailureReason reason, string detail) => new(false, reason, detail ?? string.Empty);
}
