using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// What a file calls itself, so that a catalogue the sector published can be told apart
/// from one a shop exported, and be filed under its own name without anybody typing the
/// name a second time.
/// </summary>
/// <param name="Id">A stable key: a catalogue revised in place keeps its id and changes
/// <paramref name="Version"/>, so the shop sees one catalogue and never two.</param>
/// <param name="Name">The name a shop sees.</param>
/// <param name="Version">Which revision, such as a year, so two editions stay tellable apart.</param>
/// <param name="Country">The country it describes, empty when it travels anywhere.</param>
[EditionFeature(Feature.ProductImportExport)]
public sealed record CatalogueMarker(string Id, string Name, string Version, string Country)
{
    /// <summary>The sheet a marked workbook carries. Its absence is the common case.</summary>
    public const string SheetName = "TalroVia-catalogue";

    /// <summary>Name and version together, for the label a shop sees.</summary>
    public string Title => Version.Length == 0 ? Name : Name + " " + Version;
}
