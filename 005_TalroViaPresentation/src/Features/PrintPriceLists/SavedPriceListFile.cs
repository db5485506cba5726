using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PrintPriceLists;

/// <summary>Where a printed price list was saved: its file name, the folder it is in, and its full path.</summary>
/// <param name="Name">The file's name.</param>
/// <param name="Folder">The folder it is in; empty where the storage has no local folder.</param>
/// <param name="Path">The file's full local path; empty where the storage has none.</param>
[EditionFeature(Feature.PrintPriceLists)]
public sealed record SavedPriceListFile(string Name, string Folder, string Path);
