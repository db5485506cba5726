/*
 * Holds the ten localised strings the movements table shows: seven column headers, the reversal
 * and voided pill words, and the empty message. It builds them in one step from a localiser.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The movements table's column headers, its reversal and voided words
/// and its empty word.
/// </summary>
public sealed record MovementsTableText(
    string When,
    string What,
    string Document,
    string By,
    string MoneyIn,
    string MoneyOut,
    string BalanceAfter,
    string Reversal,
    string Voided,
    string Empty)
{
    /// <summary>
    /// Looks up each key once, in the same order as the record's parameters, so each string lands
    /// in the matching slot.
    /// </summary>
    public static MovementsTableText From(ILocaliser localiser)
    {
        // A null localiser throws ArgumentNullException before any lookup.
        ArgumentNullException.ThrowIfNull(localiser);

        return new MovementsTableText(
            localiser.Text(MoneyStringKeys.SharedMovementsWhen),
            localiser.Text(MoneyStringKeys.SharedMovementsWhat),
            localiser.Text(MoneyStringKeys.SharedMovementsDocument),
            localiser.Text(MoneyStringKeys.SharedMovementsBy),
            localiser.Text(MoneyStringKeys.SharedMovementsIn),
            localiser.Text(MoneyStringKeys.SharedMovementsOut),
            localiser.Text(MoneyStringKeys.SharedMovementsBalance),
            localiser.Text(MoneyStringKeys.SharedMovementsReversal),
            localiser.Text(MoneyStringKeys.SharedMovementsVoided),
            localiser.Text(MoneyStringKeys.SharedMovementsEmpty));
    }
}
