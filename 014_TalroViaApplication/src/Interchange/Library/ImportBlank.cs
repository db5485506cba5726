using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Whether a line of a sheet holds nothing, by the same rule the planned run uses.</summary>
[EditionFeature(Feature.ImportData)]
internal static class ImportBlank
{
    /// <summary>True when none of the cells holds anything.</summary>
    internal static bool IsBlank(IReadOnlyList<string> cells) => PlanRun.IsBlank(cells);
}
