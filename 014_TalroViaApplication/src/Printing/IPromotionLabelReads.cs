using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>Reads what a promotion's labels are printed from.</summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface IPromotionLabelReads
{
    /// <summary>The promotion's label source.</summary>
    LabelPromotionSource Read(Guid promotionUid);
}
