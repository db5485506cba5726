using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Which endpoint made an import record.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum ImportRecordKind
{
    /// <summary>
    /// ImportFile is 0 and so the default. Reordering members changes the stored kind of every
    /// later one.
    /// </summary>
    ImportFile,
    AddFromLibrary,
    AddAll,
}
