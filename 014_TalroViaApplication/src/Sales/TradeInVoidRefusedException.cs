namespace TalroVia.Application.Sales;

/// <summary>
/// A sale cannot be voided because one of its traded devices cannot go back with it.
/// </summary>
public sealed class TradeInVoidRefusedException : Exception
{
    /// <summary>
    /// This constructor keeps the verdict and device as properties besides the message, so a caller
    /// can act on them without parsing the text.
    /// </summary>
    public TradeInVoidRefusedException(VoidVerdict verdict, string device)
        : base(FormattableString.Invariant($"{verdict} (PAY-TRD-013): the traded device {device} cannot go back with the sale."))
    {
        Verdict = verdict;
        Device = device;
    }

    /// <summary>
    /// The message-only constructors leave Verdict at its default and Device empty, so a handler
    /// cannot rely on either naming a real refusal.
    /// </summary>
    public TradeInVoidRefusedException(string message) : base(message)
    {
        Device = string.Empty;
    }

    public TradeInVoidRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
        Device = string.Empty;
    }

    public VoidVerdict Verdict { get; }

    /// <summary>The device that could not be returned.</summary>
    public string Device { get; }
}
