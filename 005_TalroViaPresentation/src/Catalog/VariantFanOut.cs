/*
 * Reads a product's variant set off the calling thread and turns a fan-out outcome into a
 * localised summary of what was added, already present, archived or left out.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Catalog;

[EditionFeature(Feature.Variants)]
public sealed record FanOutOutcome(string ProductName, int ActiveCount, int Added, int AlreadyThere, int ArchivedLeftOut, IReadOnlyList<string> LeftOut);

[EditionFeature(Feature.Variants)]
public static class MainProductFanOut
{
    public static async Task<ParentVariantSet?> ReadAsync(IParentVariantSource? source, Guid productUid, CancellationToken cancellationToken = default)
    {
        if (source is null) return null;
        // Read runs on the thread pool and the await resumes on the captured context; the token
        // only stops the work if it is cancelled before the work starts. A product missing from
        // the returned map yields null.
        var sets = await Task.Run(() => source.Read([productUid]), cancellationToken).ConfigureAwait(true);
        return sets.TryGetValue(productUid, out var set) ? set : null;
    }

    public static string Sentence(ILocaliser localiser, IValueFormatter formatter, FanOutOutcome outcome, ResourceKey document)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(outcome);
        // With no active variants, this message stands alone.
        if (outcome.ActiveCount == 0) return localiser.Text(VariantFanOutStringKeys.NoneActive, Named(("product", outcome.ProductName)));
        var target = localiser.Text(document);
        var spelled = new List<string>();
        // The all-there sentence replaces the added and already parts only when nothing was added,
        // some were already present and none were left out.
        if (outcome.Added == 0 && outcome.AlreadyThere > 0 && outcome.LeftOut.Count == 0)
            spelled.Add(localiser.Text(VariantFanOutStringKeys.AllThere, Named(("product", outcome.ProductName), ("document", target))));
        else
        {
            if (outcome.Added > 0) spelled.Add(localiser.Plural(VariantFanOutStringKeys.Added, outcome.Added, Named(("count", formatter.Count(outcome.Added)), ("product", outcome.ProductName))));
            if (outcome.AlreadyThere > 0) spelled.Add(localiser.Plural(VariantFanOutStringKeys.Already, outcome.AlreadyThere, Named(("count", formatter.Count(outcome.AlreadyThere)), ("document", target))));
        }
        if (outcome.ArchivedLeftOut > 0) spelled.Add(localiser.Plural(VariantFanOutStringKeys.Archived, outcome.ArchivedLeftOut, Named(("count", formatter.Count(outcome.ArchivedLeftOut)))));
        // Reasons are joined with spaces into one sentence; for example, Added 2, AlreadyThere 1
        // and one reason give three sentences.
        if (outcome.LeftOut.Count > 0) spelled.Add(localiser.Text(VariantFanOutStringKeys.Left, Named(("reasons", string.Join(' ', outcome.LeftOut)))));
        return string.Join(' ', spelled);
    }

    public static bool WasClean(FanOutOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Archived variants don't affect the result.
        return outcome.Added > 0 && outcome.LeftOut.Count == 0;
    }

    /// <summary>
    /// Throws on a repeated name.
    /// </summary>
    private static Dictionary<string, string> Named(params (string Name, string Value)[] pairs) => pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
}
