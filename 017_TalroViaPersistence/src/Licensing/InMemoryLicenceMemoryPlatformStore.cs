using System.Collections.Concurrent;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// A platform store that lives only in this process: for the tests that do not touch the
/// real registry or user profile. It is shared between store instances, which is the
/// point: the copy outlives a datastore being recreated in the same process.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class InMemoryLicenceMemoryPlatformStore 
    : ILicenceMemoryPlatformStore
{
    /// <summary>
    /// This is static, so every instance in the process shares the same records.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Shared
        = new(StringComparer.Ordinal);

    /// <summary>
    /// A clone is returned, so a caller that changes its array cannot alter the stored record.
    /// </summary>
    public byte[]? Read(string scope) =>
        Shared.TryGetValue(scope, out var record) ? (byte[])record.Clone() : null;

    public bool Write(string scope, ReadOnlySpan<byte> record)
    {
        // The span is copied, so the stored record does not follow later changes to the caller's
        // buffer.
        Shared[scope] = record.ToArray();
        return true;
    }

    /// <summary>Removes a scope, for a test that must start from nothing.</summary>
    public static void Delete(string scope) => Shared.TryRemove(scope, out _);
}
