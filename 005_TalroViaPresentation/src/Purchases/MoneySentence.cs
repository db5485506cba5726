namespace TalroVia.Presentation.Purchases;

using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

/// <summary>The <see cref="MoneySentenceKind"/>-to-string mapping and the kind-to-tone mapping.</summary>
public static class MoneySentence
{
    /// <summary>Composes the kind's localised string from the three already-formatted money strings.</summary>
    public static string Compose(ILocaliser localiser, MoneySentenceKind kind, string change, string now, string then)
    {
        // All four arguments are checked before the kind is mapped, so a null string fails as a
        // null argument even when the kind is also out of range.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(then);
        // Each kind has its own string key; a kind added to the enum without a key here throws
        // rather than showing an empty or wrong sentence.
        var key = kind switch
        {
            MoneySentenceKind.OweMore => PurchasesStringKeys.MoneyOweMore,
            MoneySentenceKind.OweLess => PurchasesStringKeys.MoneyOweLess,
            MoneySentenceKind.OweSame => PurchasesStringKeys.MoneyOweSame,
            MoneySentenceKind.TheyOwe => PurchasesStringKeys.MoneyTheyOwe,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a money sentence."),
        };
        // The placeholder names change, now and then are the contract with the localised strings;
        // renaming one here leaves that slot unfilled in every language.
        var values = new Dictionary<string, string> { ["change"] = change, ["now"] = now, ["then"] = then };
        return localiser.Text(key, values);
    }

    /// <summary>Maps the kind onto a notice tone: <see cref="MoneySentenceKind.TheyOwe"/> is the warning tone, every other kind positive.</summary>
    public static InlineNoticeTone ToneOf(MoneySentenceKind kind)
        => kind == MoneySentenceKind.TheyOwe ? InlineNoticeTone.Warning : InlineNoticeTone.Positive;
}
