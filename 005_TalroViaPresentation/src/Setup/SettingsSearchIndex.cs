/*
 * Builds a per-session list of the settings entries allowed by the given permissions, each holding
 * display text and folded search text, and answers ranked text searches over it. The constructor
 * filters the catalogue once and calls Refresh, so the index is filled before any Search. Refresh
 * rebuilds the list from that same filtered set, and Search reads whichever list was last
 * assigned.
 */
using System.Collections.ObjectModel;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Application.Security;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Immutable tokenised document collection for one session.
/// </summary>
public sealed class SettingsSearchIndex : ISettingsSearchIndex
{
    private readonly ILocaliser localiser;
    private readonly IReadOnlyList<SettingsSearchEntry> permitted;
    private IReadOnlyList<Indexed> index = Array.Empty<Indexed>();

    public SettingsSearchIndex(SettingsSearchCatalogue catalogue, IPermissionSet permissions, ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(localiser);
        this.localiser = localiser;
        // Permissions are applied only here, so Refresh re-localises the same entries without
        // filtering them again.
        permitted = catalogue.PermittedFor(permissions);
        Refresh();
    }

    /// <summary>Number of indexed documents.</summary>
    public int Count => index.Count;

    /// <summary>Re-resolve labels (a locale switch) and re-tokenise. Synchronous, no I/O, idempotent.</summary>
    public void Refresh()
    {
        var next = new List<Indexed>();
        next.AddRange(permitted.Select(entry =>
        {
            var label = localiser.Text(entry.Label);
            var tabTitle = entry.TabTitle is { } tab ? localiser.Text(tab) : null;
            var pageTitle = localiser.Text(NavigationGenerator.LabelFor(entry.Destination));
            // The folded forms feed only the matcher, while the unfolded label, page title and tab
            // title go into the hits.
            var foldedLabel = SettingsSearchMatcher.Fold(localiser.Text(entry.Label));
            // An entry without synonyms or an explanation gets an empty string, so the matcher
            // never sees null.
            var foldedSynonyms = entry.Synonyms is { } synonyms ? SettingsSearchMatcher.Fold(localiser.Text(synonyms)) : string.Empty;
            var foldedExplanation = entry.Explanation is { } explanation ? SettingsSearchMatcher.Fold(localiser.Text(explanation)) : string.Empty;
            return new Indexed(entry, label, tabTitle, pageTitle, foldedLabel, foldedSynonyms, foldedExplanation);
        }));
        // The field is replaced only after the whole list is built, so Search never reads a
        // half-built index.
        index = new ReadOnlyCollection<Indexed>(next);
    }

    /// <inheritdoc />
    public IReadOnlyList<SettingsSearchHit> Search(string text, int limit = 12)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A limit of zero or less throws rather than returning an empty list.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        var terms = SettingsSearchMatcher.Terms(text);
        // Text that yields no terms returns an empty result without scanning the index.
        if (terms.Count == 0) return Array.Empty<SettingsSearchHit>();
        var matching = new List<(Indexed Document, SettingsMatchKind Match)>();
        foreach (var document in index)
        {
            var match = SettingsSearchMatcher.Match(terms, document.FoldedLabel, document.FoldedSynonyms, document.FoldedExplanation);
            if (match is { } kind) matching.Add((document, kind));
        }
        var hits = new List<SettingsSearchHit>();
        // Ranking is by match kind, then destination number, then label in the current culture,
        // and finally Id, so order is fixed; with 30 matches and limit 12, only the first 12 are
        // kept.
        hits.AddRange(matching
            .OrderBy(hit => hit.Match)
            .ThenBy(hit => (int)hit.Document.Entry.Destination)
            .ThenBy(hit => hit.Document.Label, StringComparer.CurrentCulture)
            .ThenBy(hit => hit.Document.Entry.Id, StringComparer.Ordinal)
            .Take(limit)
            .Select(hit => new SettingsSearchHit(hit.Document.Entry, hit.Document.Label, hit.Document.PageTitle, hit.Document.TabTitle, hit.Match)));
        return new ReadOnlyCollection<SettingsSearchHit>(hits);
    }

    private sealed record Indexed(SettingsSearchEntry Entry, string Label, string? TabTitle, string PageTitle, string FoldedLabel, string FoldedSynonyms, string FoldedExplanation);
}
