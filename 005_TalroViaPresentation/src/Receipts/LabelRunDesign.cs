/*
 * Holds what one run of labels is built from: either a design with the stock it names, or an older
 * template on its own. Only the two factory methods can build it, so a value has either design and
 * stock set, or just the template. Each property below reads the design or stock first and falls
 * back to the template.
 */
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// What one run of a job is made from: a design and a stock, or one older template.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.LabelDesigner)]
public sealed record LabelRunDesign
{
    private LabelRunDesign(
        LabelDesign? design, LabelStock? stock, LabelTemplate? template)
    {
        Design = design;
        Stock = stock;
        Template = template;
    }

    public LabelDesign? Design { get; }

    public LabelStock? Stock { get; }

    public LabelTemplate? Template { get; }

    public bool IsOlderTemplate => Template is not null;

    /// <summary>The design's uid or the template's.</summary>
    public Guid Uid => Design?.Uid ?? Template!.Uid;

    public string Name => Design?.Name ?? Template!.Name;

    public int Revision => Design?.Revision ?? Template!.Revision;

    /// <summary>
    /// Sizes, gap and mark come from the stock, which ForDesign always sets together with the
    /// design.
    /// </summary>
    public int WidthMicrometres => Stock?.WidthMicrometres ?? Template!.WidthMicrometres;

    public int HeightMicrometres => Stock?.HeightMicrometres ?? Template!.HeightMicrometres;

    public int GapMicrometres => Stock?.GapMicrometres ?? Template!.GapMicrometres;

    public LabelMediaMark Mark => Stock?.Mark ?? Template!.Mark;

    /// <summary>
    /// A template run is never a pack, since only stock carries that flag.
    /// </summary>
    public bool IsPack => Stock?.IsPack ?? false;

    public static LabelRunDesign ForDesign(LabelDesign design, LabelStock stock)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(stock);

        // The comparison is ordinal, so codes that differ only in case do not match and the
        // pairing is refused.
        if (!string.Equals(design.StockCode, stock.Code, StringComparison.Ordinal))
            throw new ArgumentException(
                "The stock is not the one this design is made for.", nameof(stock));

        return new(design, stock, null);
    }

    /// <summary>
    /// An older template, used as it is.
    /// </summary>
    public static LabelRunDesign ForTemplate(LabelTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        return new(null, null, template);
    }
}
