using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Draws one shape on the chosen paper: the request, the output and
/// the picture with its plain explanation facts — so every tile in
/// the Format step can answer for itself.
/// </summary>
[EditionFeature(Feature.Labels)]
public static class LabelDesignDrawing
{
    /// <summary>
    /// A single-copy request for one shape on the full chosen paper,
    /// with the given choices.
    /// </summary>
    public static DesignedLabelRequest RequestFor(
        LabelFormat format, LabelStock stock, LabelChoices choices, LabelSubject subject)
    {
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(choices);
        // A throwaway design: empty id and name, this paper's code, one copy; it exists only to
        // build a sample request.
        var design = new LabelDesign(
            Guid.Empty,
            string.Empty,
            format,
            stock.Code,
            choices,
            string.Empty,
            false,
            true,
            1,
            0L);
        return new DesignedLabelRequest(
            subject, LabelRunDesign.ForDesign(design, stock), 1, false);
    }

    /// <summary>A roll at the device's resolution, or a pre-cut single
    /// label for a pack.</summary>
    public static LabelRunOutput OutputFor(LabelStock stock, int dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(stock);
        // A pack is pre-cut so the sample fills one label; plain paper is a roll drawn at the
        // device's dots per inch.
        return stock.IsPack
            ? LabelRunOutput.PreCut(1, 0, 0)
            : LabelRunOutput.Roll(dotsPerInch);
    }

    /// <summary>Explains the request and plans the picture when the
    /// shape is offered.</summary>
    public static LabelDrawing Draw(
        DesignedLabelComposer composer, DesignedLabelRequest request, LabelRunOutput output)
    {
        ArgumentNullException.ThrowIfNull(composer);
        ArgumentNullException.ThrowIfNull(output);
        // The explanation always comes first; planning runs only for offered shapes, so a
        // nothing-fits drawing has a null plan and reads as not offered.
        var explanation = composer.Explain(request, output);
        return new LabelDrawing(
            explanation.IsOffered ? composer.PlanOne(request, output) : null,
            explanation);
    }
}
