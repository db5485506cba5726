/*
 * Holds the already formatted text for one serial list row together with its source SerialListRow,
 * and derives display flags from those strings. Each Has property is true only when its string is
 * non-empty, so an empty string, the default for the optional fields, turns that flag off.
 * ProductName, Number and At re-expose Name, Code and the source's ReceivedAt under other names.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the single Serial list, as the screen draws it.
/// </summary>
[EditionFeature(Feature.ProductId)]
public sealed record SerialRowViewModel(
    SerialListRow Source,
    string Name,
    string Variant,
    string Code,
    string CodeNote,
    string Condition,
    string CarrierNote,
    string Battery,
    string Pta,
    bool PtaIsNo,
    string State,
    StatusTone StateTone,
    string Location,
    string CameIn,
    string Price,
    bool HasPrice,
    string Cost,
    string CreatedBy = "",
    string Created = "",
    ProductRowMark? Mark = null,
    string LeftPrice = "",
    string LeftProduct = "",
    string ProductChip = "",
    string CompleteText = "",
    string CompleteName = "") : IBrarivanTableRowWarning
{
    /// <summary>The row carries at least one warning.</summary>
    public bool IsWarned => HasLeftPrice || HasLeftProduct || HasProductChip;

    public string ProductName => Name;

    public string Number => Code;

    /// <summary>
    /// Read from Source rather than from the string fields, so it keeps the full DateTimeOffset
    /// value.
    /// </summary>
    public System.DateTimeOffset At => Source.ReceivedAt;

    public bool HasVariant => Variant.Length > 0;

    public bool HasCarrierNote => CarrierNote.Length > 0;

    public bool HasLocation => Location.Length > 0;

    /// <summary>"PTA": <c>no</c> risk-colored, otherwise plain.</summary>
    public bool PtaIsPlain => !PtaIsNo;

    /// <summary>
    /// These three flags feed IsWarned, so any non-empty warning string marks the row.
    /// </summary>
    public bool HasLeftPrice => LeftPrice.Length > 0;

    public bool HasLeftProduct => LeftProduct.Length > 0;

    public bool HasProductChip => ProductChip.Length > 0;
}
