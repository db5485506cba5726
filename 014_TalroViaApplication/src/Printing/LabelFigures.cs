using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The caption words a label prints beside its figures.
/// </summary>
[EditionFeature(Feature.BarcodePrinting)]
public sealed record LabelCaptions(
    string Mrp,
    string Batch,
    string Expiry,
    string Manufactured,
    string Sku,
    string Warranty,
    string Phone,
    string Brand,
    string Was,
    string Now,
    string Until);

/// <summary>
/// What a print is asking of one label: the format, the stock, the choices, the
/// printer's resolution, the values and the words, with the text measurement and
/// matrix code encoder to use.
/// </summary>
[EditionFeature(Feature.BarcodePrinting)]
public sealed record LabelRecipeInput(
    LabelFormat Format,
    LabelStock Stock,
    LabelChoices Choices,
    int DotsPerInch,
    LabelFieldValues Values,
    LabelCaptions Captions,
    ILabelTextMetrics Metrics,
    ILabelQrEncoder Qr);

/// <summary>
/// Why there is no label, when there is not.
/// </summary>
[EditionFeature(Feature.BarcodePrinting)]
public sealed record LabelUnsuitable(
    LabelUnsuitableReason Reason,
    int RequiredMicrometres = 0,
    int AvailableMicrometres = 0,
    int MinimumWidthMicrometres = 0,
    int MinimumHeightMicrometres = 0,
    LabelCodeType CodeType = LabelCodeType.Auto);

/// <summary>
/// Something the shop asked for that the label could not carry as asked, and why.
/// </summary>
[EditionFeature(Feature.BarcodePrinting)]
public sealed record LabelLeftOut(LabelLeftOutKind Field, LabelLeftOutReason Reason);

/// <summary>
/// A code the label carries, with the width and module size it was given.
/// </summary>
[EditionFeature(Feature.BarcodePrinting)]
public sealed record LabelCodeUsed(
    LabelCodeType Type,
    string Value,
    int WidthMicrometres,
    int ModuleDots);
