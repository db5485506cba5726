using TalroVia.Core.Editions;
using TalroVia.Core.Search;
using TalroVia.Application.Catalog.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
///   Tells whether a typed word and a catalogue word are close enough for the search's typo
///   rung to forgive the difference.
/// </summary>
[EditionFeature(Feature.TypoTolerance)]
public static class WordTypoMatch
{
    /// <summary>Whether the matcher's typo rung forgave the divergence between the typed word and
    ///   a candidate word — at the budget the typed word's own length earns, through the same
    ///   distance and letter guard the search itself applies.</summary>
    public static bool Forgives(string typedWord, string candidateWord)
    {
        ArgumentNullException.ThrowIfNull(typedWord);
        ArgumentNullException.ThrowIfNull(candidateWord);

        // The candidate passes the same Latin-only guard the scanned vocabulary does.
        if (typedWord.Length == 0 || candidateWord.Length == 0
            || !WordText.IsLatinOnly(candidateWord))
            return false;

        // The budget comes from the typed word alone, as it does in the search. A budget of 0
        // forgives nothing.
        var budget = TypedWord.Create(typedWord).TypoBudget;

        // This is the same length cut-off ReachTypo applies: a candidate shorter than the typed
        // length minus the budget can never fall within it.
        if (budget == 0 || candidateWord.Length < typedWord.Length - budget)
            return false;

        Span<int> rows = stackalloc int[TypoDistance.ScratchLength(typedWord.Length, budget)];
        var rung = TypoDistance.Prefix(typedWord.AsSpan(), candidateWord.AsSpan(), budget, rows);

        // A distance of 0 counts as an exact or prefix match, not a forgiven typo.
        return rung >= 1 && rung <= budget;
    }
}
