/*
 * Holds one pack's buying-price entry: a money input box, a note with the catalogue price, and a
 * suggested price the user can copy into the box. The owner creates the row with a callback that
 * runs on each change to the box's text. It then pushes state in through Apply: whether a price is
 * asked for, a refusal message and a suggestion. Judge reads that state to mark the box, and the
 * suggestion command is enabled only while HasSuggestion holds.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TalroVia.Application.Input;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

public sealed class LibraryPackPriceRow : INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly MoneyAffix mark;
    private bool isAsked;
    private Money? suggestion;
    private string problem = string.Empty;
    private string suggestionText = string.Empty;

    internal LibraryPackPriceRow(ILocaliser localiser, IValueFormatter formatter, string unitCode, string name, long factor, decimal? catalogue, System.Action typed)
    {
        this.localiser = localiser;
        this.formatter = formatter;
        mark = MoneyAffix.From(formatter);
        UnitCode = unitCode;
        Name = name;
        Factor = factor;
        Box = new InputField(InputRules.Money(formatter.Profile, false, true, null, null, true, null), localiser, false, null)
        {
            Judgement = Judge,
        };
        Box.PropertyChanged += (_, e) =>
        {
            // Only Text changes reach the owner's callback, so other changes on the box, such as
            // its judgement, do not trigger it.
            if (e.PropertyName == nameof(InputField.Text))
            {
                typed();
            }
        };
        UseSuggestionCommand = new SetupPartCommand(UseSuggestion, () => HasSuggestion);
        // The catalogue note appears only for a positive amount that formats. For example, null or
        // 0 gives empty text and HasCatalogue false, and so does an amount Money rejects, through
        // Amount.
        CatalogueText = catalogue is > 0m && Amount(catalogue.Value) is { Length: > 0 } shown
            ? localiser.Text(CatalogueLibraryBuyingStringKeys.Price, new Dictionary<string, string>(System.StringComparer.Ordinal) { ["price"] = shown })
            : string.Empty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string UnitCode { get; }

    public string Name { get; }

    public long Factor { get; internal set; }

    public InputField Box { get; }

    public string BoxName => localiser.Text(
        CatalogueLibraryBuyingStringKeys.PackPricesRow,
        new Dictionary<string, string>(System.StringComparer.Ordinal) { ["pack"] = Name });

    public string MoneyPrefix => mark.ShowBefore ? mark.Text : string.Empty;

    public string MoneySuffix => mark.ShowAfter ? mark.Text : string.Empty;

    public string CatalogueText { get; }

    public bool HasCatalogue => CatalogueText.Length > 0;

    public bool IsAsked => isAsked;

    public string SuggestionText => suggestionText;

    public bool HasSuggestion => suggestionText.Length > 0;

    public string UseText => localiser.Text(CatalogueLibraryBuyingStringKeys.PackPricesUse);

    public System.Windows.Input.ICommand UseSuggestionCommand { get; }

    public string Problem => problem;

    /// <summary>
    /// Whitespace-only text counts as missing, the same test Judge uses.
    /// </summary>
    public bool IsMissing => isAsked && Box.Text.Trim().Length == 0;

    internal void Apply(bool asked, string refusal, Money? suggested, string suggestedText)
    {
        var flagChanged = isAsked != asked;
        var suggestionChanged = !string.Equals(suggestionText, suggestedText, System.StringComparison.Ordinal);
        isAsked = asked;
        problem = refusal;
        suggestion = suggested;
        suggestionText = suggestedText;
        // Reassess runs after the fields are stored, because Judge reads isAsked and problem to
        // judge the box.
        Box.Reassess();
        if (flagChanged)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAsked)));
        }

        // HasSuggestion derives from SuggestionText, so both are raised together. The command's
        // state is raised on every call, whether or not anything changed.
        if (suggestionChanged)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuggestionText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSuggestion)));
        }

        (UseSuggestionCommand as SetupPartCommand)?.Raise();
    }

    /// <summary>
    /// Returns the empty string when the value is out of range, so callers treat empty as nothing
    /// to show.
    /// </summary>
    internal string Amount(decimal value)
    {
        try
        {
            return formatter.Amount(Money.FromDecimal(value, formatter.Profile.Currency));
        }
        catch (System.ArgumentOutOfRangeException)
        {
            return string.Empty;
        }
    }

    private InputJudgement? Judge()
    {
        // Even with a refusal set, a row not asked for gets no judgement. An empty box blocks with
        // the required message before any refusal is shown.
        if (!isAsked)
        {
            return null;
        }

        if (Box.Text.Trim().Length == 0)
        {
            return new InputJudgement(TalroVia.Core.Input.InputSeverity.Blocking, localiser.Text(CatalogueLibraryBuyingStringKeys.LineRequired));
        }

        return problem.Length > 0 ? new InputJudgement(TalroVia.Core.Input.InputSeverity.Blocking, problem) : null;
    }

    private void UseSuggestion()
    {
        // Writes the suggestion in the formatter's editable form. With no suggestion stored, the
        // box is left as it is.
        if (suggestion is { } money)
        {
            Box.Text = formatter.Editable(money);
        }
    }
}
