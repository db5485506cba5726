using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>Renders a table into one export format.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface ITableExportRenderer
{
    /// <summary>
    /// Each renderer claims one format, and callers pick a renderer by this property.
    /// </summary>
    TableExportFormat Format { get; }

    TableExportRendering Render(TableExport table);
}

/// <summary>What a table cell holds.</summary>
public enum TableCellKind
{
    /// <summary>
    /// Starts at 1. Money and Count let a renderer format numbers instead of treating them as text.
    /// </summary>
    Text = 1,
    Money,
    Count,
    Status,
    Date,
}

/// <summary>The formats a table can be exported to.</summary>
public enum TableExportFormat
{
    Pdf = 1,
    Xlsx,
    Csv,
}

/// <summary>How a table export ended.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum TableExportVerdict
{
    Done = 1,
    /// <summary>
    /// The table could not be written in the chosen format. This is not a file failure
    /// (RefusedFile).
    /// </summary>
    Unrepresentable,
    Cancelled,
    RefusedFile,
}
