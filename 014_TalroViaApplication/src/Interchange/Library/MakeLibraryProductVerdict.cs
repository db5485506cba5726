using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The result of adding one library product to this shop; anything but Made means nothing was
/// created.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum MakeLibraryProductVerdict
{
    /// <summary>
    /// The product was created in this shop from the library.
    /// </summary>
    Made = 0,

    /// <summary>The product is already in this shop; adding it again has nothing to do.</summary>
    AlreadyInShop = 1,

    /// <summary>
    /// The shop cannot keep another product — the Basic limit. The product stays exactly as it is
    /// in the library; nothing in this shop was created. Stopping is better than failing part-way.
    /// </summary>
    Refused = 2,

    /// <summary>Only the main computer holds someone's library.</summary>
    NotMainComputer = 3,

    /// <summary>It could not be written — a named database failure.</summary>
    NotWritten = 4
}
