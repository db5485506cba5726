/*
 * Holds the label run cap of 500 as a const, so referencing assemblies embed the value at compile
 * time.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.Receipts)]
public static class LabelRunLimits
{
    public const int MaximumLabels = 500;
}
