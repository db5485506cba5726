using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>Reads the rows of one data class for export.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IExportSource
{
    /// <summary>
    /// Each inner list is one row of cells as strings.
    /// </summary>
    IReadOnlyList<IReadOnlyList<string>> Read(DataClass dataClass);
}
