namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

using System.Security.Cryptography;
using TalroVia.Core.Editions;

/// <summary>
/// A named set of products locked together. The rows are held as a set of distinct ids, and the key
/// is stable while the members are unchanged.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed record BulkEditLockedSet(string Key, string Title, IReadOnlyList<Guid> ProductUids)
{
    /// <summary>The sorted, distinct ids, and the same key for the same membership however listed.</summary>
    public static string KeyOf(IReadOnlyList<Guid> uids)
    {
        ArgumentNullException.ThrowIfNull(uids);
        // Duplicates are dropped and the ids sorted first, so the same members listed in any order
        // or repeated give the same key.
        var ids = uids.Distinct().Order().ToArray();
        var bytes = new byte[ids.Length * 16];
        for (var i = 0; i < ids.Length; i++)
        {
            ids[i].TryWriteBytes(bytes.AsSpan(i * 16, 16));
        }

        // The hash is hex, so 32 characters keep its first 16 bytes; an empty list still yields a
        // key, from hashing no bytes.
        return "list-" + Convert.ToHexString(SHA256.HashData(bytes))[..32];
    }

    public IReadOnlySet<Guid> Members { get; } =
        new HashSet<Guid>(ProductUids);
}
