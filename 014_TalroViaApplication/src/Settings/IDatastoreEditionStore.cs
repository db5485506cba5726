using TalroVia.Core.Editions;

namespace TalroVia.Application.Settings;

/// <summary>Where the edition a database was last opened as is remembered</summary>
public interface IDatastoreEditionStore
{
    /// <summary>The edition the store was last opened as, or <c>null</c> if it has never been recorded to</summary>
    ProductEdition? Read();

    /// <summary>
    /// The highest edition the store has ever been opened as, or <c>null</c> if it has never been recorded to.
    /// </summary>
    ProductEdition? ReadHighest();

    /// <summary>Remembers an edition, overwriting whatever was held</summary>
    void Record(ProductEdition edition, DateTimeOffset openedAt);
}
