using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// The store refused to write an undo of a return: between the check and the write, something it stands
/// on moved. Carries the verdict and figures so the operation can answer with them instead of failing.
/// </summary>
public sealed class ReturnVoidRefusedException : Exception
{
    public ReturnVoidRefusedException(ReturnVoidVerdict verdict, string detail, Quantity? available = null)
        : base(FormattableString.Invariant($"{verdict}: the return cannot be undone ({detail})."))
    {
        Verdict = verdict;
        Detail = detail ?? string.Empty;
        Available = available;
    }

    public ReturnVoidVerdict Verdict { get; }

    /// <summary>What the refusal names — a product, a voucher or a document number.</summary>
    public string Detail { get; }

    /// <summary>The quantity still on hand, for a stock refusal; null otherwise.</summary>
    public Quantity? Available { get; }
}
