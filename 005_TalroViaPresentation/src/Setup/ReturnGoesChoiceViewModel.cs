using TalroVia.Domain.Sales;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One entry in the Returns page's destination picker.
/// </summary>
/// <param name="Kind">
/// The disposition the entry selects.
/// </param>
/// <param name="Name">
/// The name shown in the entry's label.
/// </param>
public sealed record ReturnGoesChoiceViewModel(ReturnDisposition Kind, string Name)
{
    /// <summary>Whether this entry keeps the stock.</summary>
    public bool IsSellable => !IsHeld && !IsWrittenOff;

    /// <summary>Whether this entry is the held destination.</summary>
    public bool IsHeld => Kind == ReturnDisposition.Quarantine;

    /// <summary>Whether this entry is the written-off destination.</summary>
    public bool IsWrittenOff => Kind == ReturnDisposition.WriteOff;
}
