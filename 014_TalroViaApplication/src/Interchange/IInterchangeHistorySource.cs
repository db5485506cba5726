using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>Reads past imports and exports.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IInterchangeHistorySource
{
    /// <summary>
    /// limit caps how many past entries come back.
    /// </summary>
    IReadOnlyList<InterchangeHistoryEntry> Read(int limit);
}

/// <summary>Whether a history entry was an import or an export.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum InterchangeEventKind
{
    Import = 1,
    Export,
}
