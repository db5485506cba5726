using TalroVia.Core.Formatting;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Names a master-data shape never owns: months, weekdays and the words for amounts,
/// with both the western and the South-Asian scale words.
/// </summary>
public static class LocalisedFormatNames
{
    /// <summary>The number of the first scale rung.</summary>
    private const int FirstScaleRung = 1;

    /// <summary>The western scale's rungs: Thousand, Million, Billion, Trillion.</summary>
    private const int WesternScaleRungs = 4;

    /// <summary>The South-Asian scale's rungs: Thousand, Lakh, Crore, Arab, Kharab.</summary>
    private const int SouthAsianScaleRungs = 5;

    /// <summary>PKR's subunit decimals.</summary>
    private const int PkrSubunitDecimals = 2;

    /// <summary>A shop's calendar table in its interface language: each month and weekday word
    /// for the date shapes.</summary>
    public static CalendarNames Calendar(ILocaliser localiser)
    {
        // Builds twelve month names and seven day names, long and short.
        ArgumentNullException.ThrowIfNull(localiser);

        string[] months = new string[12];
        string[] monthsShort = new string[12];
        for (int month = 1; month <= 12; month++)
        {
            // Month numbers run from 1 to 12 while the arrays start at 0, so January lands at
            // index 0.
            months[month - 1] = localiser.Text(CalendarStringKeys.Month(month));
            monthsShort[month - 1] = localiser.Text(CalendarStringKeys.MonthShort(month));
        }

        string[] days = new string[7], daysShort = new string[7];
        for (int day = 0; day < 7; day++)
        {
            // The cast depends on DayOfWeek starting with Sunday at 0, so index 0 is Sunday.
            days[day] = localiser.Text(CalendarStringKeys.Day((DayOfWeek)day));
            daysShort[day] = localiser.Text(CalendarStringKeys.DayShort((DayOfWeek)day));
        }

        return new CalendarNames(months, monthsShort, days, daysShort);
    }

    /// <summary>A shop's number-to-words table in its interface language, for an amount's
    /// own words.</summary>
    public static NumeralWords Numerals(ILocaliser localiser)
    {
        // Fills the word table for the words spoken for an amount.
        ArgumentNullException.ThrowIfNull(localiser);

        // Every value from 0 to 99 has its own word, so a language with irregular tens, such as
        // Urdu, needs no composition rule below a hundred.
        string[] words = new string[100];
        for (int value = 0; value < words.Length; value++)
        {
            words[value] = localiser.Text(NumeralStringKeys.Word(value));
        }

        string[] westernScale = new string[WesternScaleRungs], southAsianScale = new string[SouthAsianScaleRungs];
        // Rungs are numbered from 1, so rung 1, thousand, lands at index 0 of each scale.
        for (int rung = FirstScaleRung; rung <= WesternScaleRungs; rung++)
            westernScale[rung - FirstScaleRung] = localiser.Text(NumeralStringKeys.WesternScale(rung));
        for (int rung = FirstScaleRung; rung <= SouthAsianScaleRungs; rung++)
            southAsianScale[rung - FirstScaleRung] = localiser.Text(NumeralStringKeys.SouthAsianScale(rung));

        // Currency words are fixed to PKR with two subunit decimals, so 12.50 reads as rupees and
        // paisa.
        return new NumeralWords(
            words,
            localiser.Text(NumeralStringKeys.Hundred),
            westernScale,
            southAsianScale,
            localiser.Text(NumeralStringKeys.Minus),
            localiser.Text(NumeralStringKeys.And),
            localiser.Text(NumeralStringKeys.Only),
            Currency.Pkr.Code,
            localiser.Text(NumeralStringKeys.CurrencyPkr),
            localiser.Text(NumeralStringKeys.CurrencyPkrSubunit),
            PkrSubunitDecimals);
    }
}
