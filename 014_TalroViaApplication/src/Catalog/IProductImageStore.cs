namespace TalroVia.Application.Catalog;

/// <summary>
/// Product pictures: read by the hash of their bytes, and the one-way move of pictures still held
/// inside the datastore out into the picture files.
/// </summary>
public interface IProductImageStore
{
    /// <summary>The picture with the hash, null when none is held.</summary>
    StoredProductImage? Find(string hash);

    /// <summary>Up to <paramref name="limit"/> products whose picture still sits in the product row.</summary>
    IReadOnlyList<Guid> LegacyPictureProducts(int limit);

    /// <summary>The picture bytes still held in the product's row, null when it holds none.</summary>
    byte[]? ReadLegacy(Guid productUid);

    /// <summary>Stores the prepared picture as the product's and clears the row's copy; false when the product had none to adopt.</summary>
    bool Adopt(Guid productUid, StoredProductImage image);

    /// <summary>Up to <paramref name="limit"/> pictures, by hash, still held inside the datastore.</summary>
    IReadOnlyList<string> PicturesInDatastore(int limit);

    /// <summary>Moves one picture out of the datastore into its file; false when there was nothing to move.</summary>
    bool MoveFromDatastore(string hash);

    /// <summary>Gives back at most <paramref name="maximumPages"/> free pages and returns how many remain free.</summary>
    int ReclaimFreePages(int maximumPages);
}
