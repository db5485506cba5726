using System.Collections.Concurrent;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// Remembers the selling unit each code resolved to, so the bar asks its source once per code until the
/// map is flushed. What the source answered, a miss included, is kept until <see cref="Forget"/>.
/// </summary>
public sealed class SellingUnitLookup
{
    /// <summary>
    /// Called at most once per code while that code is remembered, though two threads racing on a
    /// new code may both call it and only one answer is kept.
    /// </summary>
    private readonly Func<string, SellingUnit?> source;
    /// <summary>
    /// Ordinal, so codes differing only in letter case are separate entries; a null answer is
    /// stored like any other, so a miss is not retried until Forget.
    /// </summary>
    private readonly ConcurrentDictionary<string, SellingUnit?> known = new(StringComparer.Ordinal);

    public SellingUnitLookup(Func<string, SellingUnit?> source)
    {
        // Checked here so a missing source fails at construction rather than on the first lookup.
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
    }

    /// <summary>The unit behind <paramref name="code"/>, asked of the source only the first time.</summary>
    public SellingUnit? Find(string code) => known.GetOrAdd(code, source);

    /// <summary>Drops everything remembered, so the next lookup of each code asks again.</summary>
    public void Forget() => known.Clear();
}
