using TalroVia.Domain.Sales;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One selectable "where does the returned copy go" option on the
/// return-issue screen: sellable, held for inspection, or written off.
/// </summary>
public sealed record ReturnGoesChoiceViewModel(ReturnDisposition Kind, string Name)
{
    /// <summary>
    /// Any Kind that is neither held nor written off counts as sellable, so exactly one flag is
    /// true.
    /// </summary>
    public bool IsSellable => !IsHeld && !IsWrittenOff;
    public bool IsHeld => Kind == ReturnDisposition.HeldForInspection;
    public bool IsWrittenOff => Kind == ReturnDisposition.WrittenOff;
}
