using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One choosable variant for <see cref="QuickVariantChoiceViewModel.Begin"/>.
/// The caller supplies each option's summary and cost text as they are to be shown.
/// </summary>
[EditionFeature(Feature.SalesCore)]
public sealed record QuickVariantOption(Guid Uid, string Summary, string CostText);

/// <summary>
/// Quick POS's variant choice.
///
/// It reuses <see cref="VariantChoiceList"/> for the filter, the highlight and the digit
/// badges, rather than carrying a second copy of that logic, so the
/// <see cref="VariantChoiceList.MaxDigits"/> rule is the same everywhere.
///
/// The rest is this surface's own lifecycle — open, choose, close.
/// </summary>
[EditionFeature(Feature.SalesCore)]
public sealed class QuickVariantChoiceViewModel : LocalisedViewModel, IVariantChoiceBindings, IListChoiceDialog
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly VariantChoiceList list;
    private bool isOpen;
    private string productName = string.Empty;

    public QuickVariantChoiceViewModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        this.localiser = localiser;
        this.formatter = formatter;
        // The list reports every change through OnListChanged, which forwards it as property
        // notifications; the callback is wired before any choice exists.
        list = new VariantChoiceList(OnListChanged);
        // The selection reads ticks and open state lazily, so it always reflects the list as it
        // stands when asked.
        Selection = new ListSelection(
            () => list.TickedCount,
            () => isOpen,
            list.TickShown,
            list.UntickAll);
        SelectionText = ListSelectionText.From(localiser, formatter);
    }

    /// <summary>The dialog is up — the checkout underneath stops reading keys.</summary>
    public event EventHandler? Opened;

    /// <summary>The dialog is down. Fires on every close, whether a variant was bought.</summary>
    public event EventHandler? Closed;

    /// <summary>
    /// The variant(s) chosen — never empty (confirming a list with nothing ticked and
    /// nothing highlighted buys nothing). The ticked variants when any are, otherwise the
    /// highlighted one.
    /// </summary>
    public event EventHandler<IReadOnlyList<Guid>>? Chosen;

    /// <summary>The dialog is up.</summary>
    public bool IsOpen => isOpen;

    /// <summary>Ticking every shown variant, or clearing all ticks, while the dialog is up.</summary>
    public ListSelection Selection
    {
        get;
    }

    /// <summary>The selection's texts, resolved into the cashier's language and formatter.</summary>
    public ListSelectionText SelectionText
    {
        get;
        private set;
    }

    /// <summary>How many rows are ticked.</summary>
    public int TickedCount => list.TickedCount;

    /// <summary>The title, resolved into the cashier's language.</summary>
    public string Title => localiser.Text(
        QuickPurchaseVariantStringKeys.Title,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["product"] = productName,
        });

    /// <summary>The hint under the filter — it mentions the digit keys only while they work.</summary>
    public string Hint => localiser.Text(
        list.DigitsOn
            ? QuickPurchaseVariantStringKeys.Hint
            : QuickPurchaseVariantStringKeys.HintMany);

    /// <summary>The button that puts the chosen variant on the bill.</summary>
    public string AddLabel => localiser.Text(QuickPurchaseVariantStringKeys.Add);

    /// <summary>The button that closes the dialog without buying.</summary>
    public string CancelLabel => localiser.Text(QuickPurchaseVariantStringKeys.Cancel);

    /// <summary>The key that buys the highlighted variant — the view lays its own footer out around these.</summary>
    public string EnterKeyLabel => localiser.Text(QuickPurchaseStringKeys.KeyEnter);

    /// <summary>The key that clears a filter or closes the dialog — see <see cref="EnterKeyLabel"/>.</summary>
    public string EscKeyLabel => localiser.Text(QuickPurchaseStringKeys.KeyEscape);

    /// <summary>
    /// What the summary is matched against — the same narrowing the full basket's
    /// variant dialogue has, live.
    /// </summary>
    public string VariantFilter
    {
        get => list.Filter;
        set => list.Filter = value;
    }

    /// <summary>The filter's watermark.</summary>
    public string VariantFilterPlaceholder => localiser.Text(SalesEntryStringKeys.VariantFilter);

    /// <summary>The variants left after the filter — what is drawn.</summary>
    public ObservableCollection<VariantChoiceViewModel> VariantShown => list.Shown;

    /// <summary>The highlighted row within <see cref="VariantShown"/>.</summary>
    public int SelectedVariantIndex
    {
        get => list.SelectedIndex;
        set => list.SelectedIndex = value;
    }

    /// <summary>True when a filter has cleared the picker of everything.</summary>
    public bool HasNoVariantMatch => list.HasNoMatch;

    /// <summary>Says the filter matched nothing — the same line the full dialogue's
    /// variant picker uses.</summary>
    public string VariantNoMatchText => localiser.Text(SalesEntryStringKeys.VariantNoMatch);

    /// <summary>
    /// Draws the picker. Returns false — leaving the checkout as it was — when the dialog
    /// is already up or <paramref name="options"/> is empty.
    ///
    /// <paramref name="tickAll"/> opens the list with every variant ticked, so confirming
    /// takes the whole set.
    /// </summary>
    public bool Begin(string name, IReadOnlyList<QuickVariantOption> options, bool tickAll = false)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(options);

        // An open dialog is never rebuilt underneath the cashier; an empty set gives nothing to
        // pick, so the caller keeps its own flow.
        if (isOpen || options.Count == 0)
        {
            return false;
        }

        productName = name;
        // Clearing also empties the filter, so a new product never opens narrowed by the last
        // one's text.
        list.Clear();
        for (int index = 0; index < options.Count; index++)
        {
            QuickVariantOption option = options[index];
            list.Choices.Add(new VariantChoiceViewModel(
                Uid: option.Uid,
                PositionText: VariantChoiceList.PositionText(options.Count, index + 1, formatter),
                Summary: option.Summary,
                PriceText: option.CostText,
                StockText: string.Empty,
                ConditionLabel: string.Empty,
                IsOutOfStock: false,
                IsLowStock: false,
                Tick: new VariantTick(tickAll)));
        }

        // Choices alone draw nothing; Apply fills Shown from them before the view is told.
        list.Apply();
        isOpen = true;
        // An empty name notifies every property at once, since title, hint, rows and counts all
        // changed together.
        Notify(string.Empty);
        Selection.Changed();
        // Opened fires last, after the state is complete, so a handler reading the dialog sees it
        // fully drawn.
        Opened?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Moves the highlight, clamped to the list, and says whether it did, so the host
    /// knows whether the key was used.
    /// </summary>
    public bool Move(int delta)
    {
        // A closed dialog reports the key unused, so the checkout underneath still gets it.
        return isOpen && list.Move(delta);
    }

    /// <summary>
    /// Buys the chosen variant(s): the ticked ones when any are, otherwise the one highlighted
    /// (<see cref="SelectedVariantIndex"/>). A list with nothing ticked and nothing highlighted
    /// buys nothing. Closes first, then reports the variants.
    /// </summary>
    public bool Confirm()
    {
        if (!isOpen)
        {
            return false;
        }

        // Ticks win over the highlight: with two rows ticked and a third highlighted, only the two
        // are bought.
        IReadOnlyList<Guid> chosen = list.TickedUids;
        if (chosen.Count == 0)
        {
            // The highlight can point past Shown after filtering, for example index 3 with one row
            // left; that case buys nothing and stays open.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= list.Shown.Count)
            {
                return false;
            }

            chosen = [list.Shown[list.SelectedIndex].Uid];
        }

        // Closing before raising Chosen means a handler that calls Begin again finds the dialog
        // down and can reopen it.
        Close();
        Chosen?.Invoke(this, chosen);
        return true;
    }

    /// <summary>
    /// Ticks or unticks the highlighted row (<see cref="SelectedVariantIndex"/>), and says
    /// whether it did anything. Inert with nothing highlighted.
    /// </summary>
    public bool ToggleHighlighted()
    {
        return isOpen && list.Toggle(list.SelectedIndex);
    }

    /// <summary>
    /// Ticks or unticks the variant a 1-9 key named. A key only means a row while
    /// <see cref="VariantChoiceList.DigitsOn"/> holds.
    /// </summary>
    public bool TryToggleByDigit(int position)
    {
        // Digit keys are 1-based; key 3 toggles the shown row at index 2. Digits only act
        // unfiltered and with at most nine choices, so the shown row matches its badge.
        return isOpen && list.DigitsOn && list.Toggle(position - 1);
    }

    /// <summary>
    /// Empties the filter — the caller offers this before the dialog gives the key up.
    /// False when there was nothing set (so the caller's next handler sees the key).
    /// </summary>
    public bool ClearFilter()
    {
        return isOpen && list.ClearFilter();
    }

    /// <summary>Takes the dialog down — a second close says nothing.</summary>
    public void Close()
    {
        if (!isOpen)
        {
            return;
        }

        // The flag drops before notifying, so bindings and Selection read a closed dialog.
        isOpen = false;

        // Cleared rather than kept behind the hidden view: opening rebinds anyway, and
        // a virtualised list must stop reporting a collection that no longer exists.
        list.Clear();
        Notify(string.Empty);
        Selection.Changed();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    protected override void Resolve()
    {
        // SelectionText holds resolved strings, so a language change has to rebuild it rather than
        // rely on notification alone.
        SelectionText = ListSelectionText.From(localiser, formatter);
        Notify(nameof(SelectionText));
    }

    private void OnListChanged(VariantChoiceChange change)
    {
        // Every kind of change can move the highlight, so the index is always re-announced.
        Notify(nameof(SelectedVariantIndex));

        if (change is VariantChoiceChange.Ticks)
        {
            Notify(nameof(TickedCount));
            Selection.Changed();
        }
        else if (change is VariantChoiceChange.Match)
        {
            Notify(nameof(HasNoVariantMatch));
            Notify(nameof(Hint));
            Notify(nameof(VariantFilter));
            Selection.Changed();
        }
    }
}
