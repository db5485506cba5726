using System.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Presentation.Features.Interchange.BulkCreate;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

// the drawer the styles list slides out for a selling product's options, used exactly the
// same for making a family and for editing one. the cards, the crosses, and what they
// will make are worked out here, and apply hands the change to the grid once.
[EditionFeature(Feature.Variants)]
public sealed class BulkCreateOptionsPanelModel : LocalisedViewModel, IBulkCreateOptionsPanel
{
    internal const int MostOptions = 200;

    // how long after opening a stray key is ignored, so a hurried enter over the rows
    // beneath cannot make the drawer away with what was half seen
    const int EnterGuardMilliseconds = 400;

    const int AddAnotherShown = 4;
    const int LeftOutShown = 30;

    readonly ILocaliser localiser;
    readonly IValueFormatter formatter;
    readonly List<OptionCardModel> allCards = new();
    readonly Dictionary<string, BulkCreateCoordinate[]> leftOut = new(StringComparer.Ordinal);
    readonly Stopwatch sinceOpened = new();

    BulkCreateOptionsTarget? target;
    IBulkCreateOptionsHost? host;
    List<string> lastAttributes = new();
    BulkCreateOptionVocabulary vocabulary = BulkCreateOptionVocabulary.None;
    Dictionary<string, BulkCreateExistingOption> existing = new(StringComparer.Ordinal);

    bool isOpen;
    bool isEditing;
    bool isAsking;
    bool showAllAttributes;
    bool giveBarcodes = true;
    bool startedWithBarcodes = true;
    bool folded;
    int total;
    int leftOutCount;
    int kept;
    int added;
    int removed;
    int removedTyped;
    decimal removedTypedStock;
    string removedTypedNames = string.Empty;
    string willBeMadeText = string.Empty;
    string breakdownText = string.Empty;
    string rowsHeaderText = string.Empty;
    string editCountsText = string.Empty;

    public BulkCreateOptionsPanelModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.localiser = localiser;
        this.formatter = formatter;
        Resolve();
    }

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public BatchCollection<OptionCardModel> Cards { get; } = new();
    public BatchCollection<OptionAddChip> AddAnotherChips { get; } = new();
    public BatchCollection<OptionLeftOutChip> LeftOutChips { get; } = new();
    public BatchCollection<OptionRowPair> RowPairs { get; } = new();

    // the view refits its columns whenever a card comes, goes, or changes how many of
    // its chips are ticked
    public event EventHandler? Prepared;

    public bool IsOpen => isOpen;

    public bool IsEditing => isEditing;

    public bool HasAddAnother => AddAnotherChips.Count > 0;

    public bool CanAddValues => vocabulary.CanAddValues;

    public bool ShowsAddValueDenied => !vocabulary.CanAddValues && Cards.Count > 0;

    public string Title => target is null ? string.Empty : localiser.Text(BulkCreateOptionsStringKeys.DrawerTitle, Product(target.ProductName));

    public string Subtitle => localiser.Text(isEditing
        ? BulkCreateOptionsStringKeys.DrawerSubtitleEdit
        : BulkCreateOptionsStringKeys.DrawerSubtitleNew);

    // how many options will be made, or when editing, what is added and removed
    public string WillBeMadeText => willBeMadeText;

    public string BreakdownText => breakdownText;

    // a breakdown means options are to be made, so edit relabels the same counts itself
    public bool ShowsBreakdown => !isEditing && breakdownText.Length > 0;

    public string LeftOutLabel => Words["left_out"];

    public bool HasLeftOut => LeftOutChips.Count > 0;

    public string RowsHeaderText => rowsHeaderText;

    // the SKU every suggestion is built from, named so a wrong one can be fixed here
    public string SkuFromText
    {
        get
        {
            var current = target;
            if (current?.FamilySku is not { Length: > 0 } family)
            {
                return string.Empty;
            }

            return localiser.Text(BulkCreateOptionsStringKeys.DrawerSkuFrom, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["sku"] = family,
            });
        }
    }

    public bool HasSkuFrom => SkuFromText.Length > 0;

    public string EditCountsText => editCountsText;

    public bool HasRows => RowPairs.Count > 0;

    public string LimitText => total > MostOptions
        ? localiser.Text(BulkCreateOptionsStringKeys.DrawerLimit, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(total) })
        : string.Empty;

    public bool IsOverLimit => total > MostOptions;

    public string FootnoteText => target is null ? string.Empty : localiser.Text(BulkCreateOptionsStringKeys.DrawerFootnote, Product(target.ProductName));

    public bool GiveBarcodes
    {
        get => giveBarcodes;
        set
        {
            if (giveBarcodes == value)
            {
                return;
            }

            giveBarcodes = value;
            Notify(nameof(GiveBarcodes));
            Recompute();
        }
    }

    public string ConfirmText => isEditing
        ? localiser.Text(BulkCreateOptionsStringKeys.DrawerApply)
        : localiser.Plural(BulkCreateOptionsStringKeys.DrawerMake, total, Count(total));

    public bool CanConfirm
    {
        get
        {
            if (isOpen is false || isAsking || total > MostOptions)
            {
                return false;
            }

            if (isEditing is false)
            {
                return total > 0;
            }

            // When editing, Apply needs some actual change: an option added or removed, or the
            // barcode choice flipped from how it opened.
            return added + removed > 0 || giveBarcodes != startedWithBarcodes;
        }
    }

    // the question that stops the entered values being removed with their options
    public bool IsAsking => isAsking;

    public string QuestionTitle => localiser.Plural(BulkCreateOptionsStringKeys.DrawerRemoveQuestionTitle, removedTyped, Count(removedTyped));

    public string QuestionBody => localiser.Text(BulkCreateOptionsStringKeys.DrawerRemoveQuestionBody, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(removedTyped),
        ["stock"] = formatter.Number(removedTypedStock, 3),
        ["options"] = removedTypedNames,
    });

    public string KeepText => localiser.Text(BulkCreateOptionsStringKeys.DrawerKeepValues, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["value"] = ValuesToKeep(),
    });

    public string RemoveAddText => localiser.Text(BulkCreateOptionsStringKeys.DrawerRemoveAdd, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["removed"] = formatter.Count(removed),
        ["added"] = formatter.Count(added),
    });

    public string EscKey => localiser.Text(BulkEditGridStringKeys.KeysEsc);
    public string EnterKey => localiser.Text(BulkEditGridStringKeys.KeysEnter);

    internal string NewMark => localiser.Text(BulkCreateOptionsStringKeys.OptionNewBadge);

    // the candidates the whole pass works from, offered again when another attribute is
    // added. the drawer shows two to start so its answer is seen before anything opens.
    public void Prepare(BulkCreateOptionVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        this.vocabulary = vocabulary;
        allCards.Clear();
        for (var i = 0; i < vocabulary.Attributes.Count; i++)
        {
            allCards.Add(new OptionCardModel(this, i, vocabulary.Attributes[i]));
        }

        // a card already showing is one its new values belong in, and emptying the deck
        // behind the drawer would break the click that runs on the same gesture
        if (isOpen is false)
        {
            // This shows up to two cards; with one or no attributes it shows just those.
            ShowStartingCards(Math.Min(2, allCards.Count));
            Notify(string.Empty);
        }
        Prepared?.Invoke(this, EventArgs.Empty);
    }

    public void Open(BulkCreateOptionsTarget target, IBulkCreateOptionsHost host)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(host);
        this.target = target;
        this.host = host;
        isAsking = false;
        showAllAttributes = false;
        leftOut.Clear();
        foreach (var card in allCards)
        {
            card.Reset();
        }

        existing = new Dictionary<string, BulkCreateExistingOption>(StringComparer.Ordinal);
        foreach (var option in target.Options)
        {
            existing[KeyOf(option.Coordinates)] = option;
        }

        // Any existing option makes this an edit. The edit flag decides the row kinds, the summary
        // wording and whether confirming can raise the removal question.
        isEditing = target.Options.Count > 0;
        var cards = StartingCards(target);
        ApplyTicks(target, cards);
        foreach (var card in cards)
        {
            card.RebuildVisible();
        }
        Cards.ReplaceAll(cards);

        // This is read after the ticks are applied. startedWithBarcodes is the baseline that lets
        // a changed barcode choice alone enable Apply when editing.
        giveBarcodes = target.Spec?.GiveBarcodes ?? true;
        startedWithBarcodes = giveBarcodes;
        folded = target.Spec?.Folded ?? false;

        if (isEditing)
        {
            // the crosses of the ticked values that the family does not have start out left out
            var effective = EffectiveCards();
            // Seeding is capped at 5,000 crosses, so on a larger product the crosses past that
            // point are not left out and would appear as added.
            foreach (var combo in Combinations(effective, 5_000))
            {
                var key = KeyOf(effective, combo);
                if (existing.ContainsKey(key) is false)
                {
                    // An edit opens showing exactly the family's current options. The crosses of
                    // its ticked values that it lacks are hidden as leave-outs, not offered as
                    // additions.
                    leftOut[key] = CoordinatesOf(effective, combo);
                }
            }
        }

        isOpen = true;
        // The stopwatch restarts on every open, so the Enter guard counts from the most recent
        // open.
        sinceOpened.Restart();
        Recompute();
        Notify(nameof(IsOpen));
    }

    public void Close()
    {
        if (isOpen is false)
        {
            return;
        }

        isOpen = false;
        isAsking = false;
        target = null;
        host = null;
        Notify(nameof(IsOpen));
        Notify(string.Empty);
    }

    // the way out when the answer is not confirm
    public void Dismiss()
    {
        if (isAsking)
        {
            isAsking = false;
            Notify(string.Empty);
            return;
        }

        Close();
    }

    // enter means confirm, which from the question is keep-the-values-and-lay-out. for a
    // moment after opening an enter is swallowed while the drawer is open, so a held or
    // hurried key cannot lay the options out before they are read.
    public bool AnswerEnter()
    {
        // While the drawer is open and within the guard window, it still returns true, so the key
        // counts as handled and does not reach the rows beneath.
        if (isOpen is false || sinceOpened.ElapsedMilliseconds < EnterGuardMilliseconds)
        {
            return isOpen;
        }

        if (isAsking)
        {
            Lay();
        }
        else
        {
            Confirm();
        }

        return true;
    }

    // the question is asked once options carrying entered values are to be removed. with
    // nothing like that to remove the drawer simply lays out.
    public void Confirm()
    {
        if (CanConfirm is false || target is null)
        {
            return;
        }

        // Only an edit that removes options with entered values stops to ask. The question must
        // come before Lay, because Lay closes the drawer.
        if (isEditing && removedTyped > 0)
        {
            isAsking = true;
            Notify(string.Empty);
            return;
        }

        Lay();
    }

    public void Lay()
    {
        // This check is repeated here because the question path calls Lay directly without passing
        // through CanConfirm.
        if (isOpen is false || target is not { } opened || host is not { } grid || total > MostOptions)
        {
            return;
        }

        var effective = EffectiveCards();
        var attributes = effective.Select(card => card.Name).ToList();
        var newValues = new List<string>();
        var values = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var card in effective)
        {
            values[card.Name] = card.Ticked.Select(each => each.Name).ToList();
            newValues.AddRange(card.Ticked.Where(each => each.IsNew).Select(each => card.Name + "=" + each.Name));
        }

        var spec = new BulkCreateFamilySpec(
            attributes,
            values,
            newValues,
            giveBarcodes,
            folded);

        var crosses = new List<IReadOnlyList<BulkCreateCoordinate>>();
        // The same leave-out skipping and cap as Recompute, so what is applied matches what was
        // shown.
        foreach (var combo in Combinations(effective, MostOptions + leftOut.Count))
        {
            var key = KeyOf(effective, combo);
            if (leftOut.ContainsKey(key) is false)
            {
                crosses.Add(CoordinatesOf(effective, combo));
            }
        }

        // This is remembered so the next new family starts with the same attributes.
        lastAttributes = attributes;
        // Read before Close, because Close clears target and host.
        var headRowKey = opened.HeadRowKey;
        Close();
        // Applied after closing, so the grid receives the change with the drawer already shut.
        grid.Apply(headRowKey, new BulkCreateOptionsChange(spec, crosses));
    }

    // ticks again the values of the options that would be removed with entered values,
    // so those options are kept, then goes back to the drawer
    public void KeepTyped()
    {
        // Materialised with ToList, because ticking values changes what WantedAway yields while
        // the loop runs.
        foreach (var option in WantedAway().Where(each => each.HasTypedValues).ToList())
        {
            foreach (var coordinate in option.Coordinates)
            {
                var card = allCards.FirstOrDefault(each => string.Equals(each.Name, coordinate.Attribute, StringComparison.OrdinalIgnoreCase));
                if (card is null)
                {
                    continue;
                }

                if (Cards.Contains(card) is false)
                {
                    InsertCard(card);
                }

                // Ticking is done after the card is inserted, so a card that was hidden comes back
                // carrying the value.
                card.Tick(coordinate.Value, createWhenMissing: false);
                card.RebuildVisible();
            }

            // The option is put back from the leave-outs as well, or re-ticking its values would
            // still leave it out.
            leftOut.Remove(KeyOf(option.Coordinates));
        }

        isAsking = false;
        Recompute();
    }

    public void AddCard(string name)
    {
        var card = allCards.FirstOrDefault(each => string.Equals(each.Name, name, StringComparison.Ordinal));
        if (card is null || Cards.Contains(card))
        {
            return;
        }

        InsertCard(card);
        Recompute();
    }

    public void ShowAllAttributes()
    {
        showAllAttributes = true;
        RebuildAddAnother();
    }

    public void RemoveCard(OptionCardModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        card.Reset();
        Cards.Remove(card);
        Recompute();
    }

    public void LeaveOut(string key)
    {
        var effective = EffectiveCards();
        // The cap is one more than Recompute's so that a cross shown at the edge of the table can
        // still be found here. A key that matches no current cross is ignored.
        foreach (var combo in Combinations(effective, MostOptions + leftOut.Count + 1))
        {
            if (string.Equals(KeyOf(effective, combo), key, StringComparison.Ordinal))
            {
                leftOut[key] = CoordinatesOf(effective, combo);
                break;
            }
        }
        Recompute();
    }

    public void PutBack(string key)
    {
        leftOut.Remove(key);
        Recompute();
    }

    internal string CardCount(int ticked, int all) => localiser.Text(BulkCreateOptionsStringKeys.DrawerCardCount, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ticked"] = formatter.Count(ticked),
        ["total"] = formatter.Count(all),
    });

    internal string MoreText(int count) => localiser.Plural(BulkCreateOptionsStringKeys.DrawerMore, count, Count(count));

    internal string RemoveAttributeName(string attribute) => localiser.Text(
        BulkCreateOptionsStringKeys.DrawerRemoveAttribute,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["attribute"] = attribute });

    // a card reports its own count change, which is what moves the can-confirm words
    internal void OnCardChanged(OptionCardModel card)
    {
        if (isOpen)
        {
            card.Raise(nameof(OptionCardModel.CountText));
            Recompute();
        }
    }

    protected override void Resolve()
    {
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["close"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerClose),
            ["cancel"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerCancel),
            ["add_another"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerAddAnother),
            ["add_value"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerAddValue),
            ["add_value_denied"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerAddValueDenied),
            ["new_value"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerNewValuePlaceholder),
            ["left_out"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerLeftOut),
            ["give_barcodes"] = localiser.Text(BulkCreateOptionsStringKeys.DrawerGiveBarcodes),
        };
    }

    // what the drawer shows before anything is ticked: the attributes the product
    // already has when the spec names them, else the ones last used, else two, since an
    // options list with nothing offered is not something to ask a person to open
    List<OptionCardModel> StartingCards(BulkCreateOptionsTarget opened)
    {
        var names = new List<string>();
        if (opened.Spec?.Attributes is { Count: > 0 } fromSku)
        {
            names.AddRange(fromSku);
        }
        else if (opened.Options.Count > 0)
        {
            // every option of a product carries the same attribute names
            names.AddRange(opened.Options[0].Coordinates.Select(each => each.Attribute));
        }
        else if (lastAttributes.Count > 0)
        {
            names.AddRange(lastAttributes);
        }

        // Names match cards case-insensitively. Duplicates collapse and the result follows the
        // card order, not the order of the names.
        var cards = names
            .Select(name => allCards.FirstOrDefault(card => string.Equals(card.Name, name, StringComparison.OrdinalIgnoreCase)))
            .Where(card => card is not null)
            .Select(card => card!)
            .Distinct()
            .OrderBy(card => card.Order)
            .ToList();

        if (cards.Count == 0)
        {
            cards = allCards.Take(2).ToList();
        }

        return cards;
    }

    void ShowStartingCards(int first)
    {
        Cards.ReplaceAll(allCards.Take(first));
    }

    static void ApplyTicks(BulkCreateOptionsTarget opened, List<OptionCardModel> cards)
    {
        // a spec that said what belongs beneath it ticks that
        if (opened.Spec is { } spec)
        {
            foreach (var card in cards)
            {
                if (spec.Ticked.TryGetValue(card.Name, out var named))
                {
                    foreach (var value in named)
                    {
                        card.Tick(value, createWhenMissing: true);
                    }
                }
            }

            return;
        }

        // an existing family presents what it has, so editing one is the same screen with
        // its values already ticked and its crosses already shown
        foreach (var option in opened.Options)
        {
            foreach (var coordinate in option.Coordinates)
            {
                var card = cards.FirstOrDefault(each => string.Equals(each.Name, coordinate.Attribute, StringComparison.OrdinalIgnoreCase));
                card?.Tick(coordinate.Value, createWhenMissing: true);
            }
        }
    }

    void InsertCard(OptionCardModel card)
    {
        var sorted = Cards.ToList();
        sorted.Add(card);
        sorted.Sort((left, right) => left.Order.CompareTo(right.Order));
        Cards.ReplaceAll(sorted);
    }

    // the cards that take part, those with at least one value ticked under them
    List<OptionCardModel> EffectiveCards() => Cards.Where(card => card.Ticked.Count > 0).ToList();

    // the characters between two attribute parts and between a name and its value in a row
    // key. control characters, so no typed value can run two parts together.
    static readonly char KeyAttributeSeparator = '\u001E';
    /// <summary>
    /// Both separators are control characters that sit outside ordinary typed text, so one key
    /// cannot be read as two different crosses.
    /// </summary>
    static readonly char KeyValueSeparator = '\u001F';

    static string KeyOf(IEnumerable<BulkCreateCoordinate> coordinates)
    {
        return string.Join(KeyAttributeSeparator,
            coordinates.Select(each => Fold(each.Attribute) + KeyValueSeparator + Fold(each.Value)));
    }

    /// <summary>
    /// combo has to be the same length and order as cards, which holds because Combinations builds
    /// one entry per card in order.
    /// </summary>
    static string KeyOf(IEnumerable<OptionCardModel> cards, OptionValueChip[] combo)
    {
        return string.Join(KeyAttributeSeparator, cards.Select((card, index) => Fold(card.Name) + KeyValueSeparator + Fold(combo[index].Name)));
    }

    // how a row's identity is written down, so whitespace a user typed in and the case of
    // it neither change what is wanted nor tell two identical rows apart
    static string Fold(string text) => text.Trim().ToLowerInvariant();

    static BulkCreateCoordinate[] CoordinatesOf(IReadOnlyList<OptionCardModel> cards, OptionValueChip[] combo)
    {
        return cards
            .Select((card, index) => new BulkCreateCoordinate(card.Name, combo[index].Name))
            .ToArray();
    }

    // the crosses of the ticked values, the last attribute changing fastest, which is
    // the order a family's options are made in and the order this drawer shows them
    static IEnumerable<OptionValueChip[]> Combinations(List<OptionCardModel> cards, int cap)
    {
        if (cards.Count == 0)
        {
            yield break;
        }

        // The ticked lists are copied once up front, so every combo indexes the same snapshot
        // while the caller goes on through the yields.
        var lists = cards.Select(card => card.Ticked.ToList()).ToArray();
        var at = new int[lists.Length];
        var produced = 0;
        // The cap bounds work on huge products. Callers pass MostOptions plus the leave-out count,
        // because leave-outs are skipped among the first crosses and would otherwise eat into the
        // rows shown.
        while (produced < cap)
        {
            var combo = new OptionValueChip[lists.Length];
            for (var i = 0; i < lists.Length; i++)
            {
                // Picks one ticked value per card; at[i] is the index into card i's ticked list,
                // all starting at zero.
                combo[i] = lists[i][at[i]];
            }

            yield return combo;
            produced++;

            // Works like an odometer: the last position is bumped, and each one that wraps to its
            // list's length is reset to zero before the one to its left is bumped. For 2 sizes by
            // 3 colours the indices run 00, 01, 02, 10, 11, 12.
            var position = lists.Length - 1;
            while (position >= 0 && ++at[position] == lists[position].Count)
            {
                at[position--] = 0;
            }

            // Every position has wrapped, so every cross has been yielded once and the loop ends
            // even when cap is larger than the product.
            if (position < 0)
            {
                yield break;
            }
        }
    }

    // does this cross still match the cards taking part, attribute for attribute, with
    // every one of its values still ticked
    static bool InCross(BulkCreateCoordinate[] coordinates, List<OptionCardModel> effective)
    {
        // A cross saved under a different number of taking-part cards is outside the current
        // cross, so adding or removing a card clears every leave-out.
        if (coordinates.Length != effective.Count)
        {
            return false;
        }

        for (var i = 0; i < coordinates.Length; i++)
        {
            // the same folding the row keys use, or an option whose crosses match as keys
            // would still read as outside its cross and be counted as removed
            if (string.Equals(Fold(coordinates[i].Attribute), Fold(effective[i].Name), StringComparison.Ordinal) is false)
            {
                return false;
            }

            if (effective[i].Ticked.Any(each => string.Equals(Fold(each.Name), Fold(coordinates[i].Value), StringComparison.Ordinal)) is false)
            {
                return false;
            }
        }

        return true;
    }

    void Recompute()
    {
        var effective = EffectiveCards();

        // a value un-ticked under a leave-out no longer has anything to leave out, and is
        // put back rather than counted
        foreach (var key in leftOut.Where(pair => InCross(pair.Value, effective) is false).Select(pair => pair.Key).ToList())
        {
            leftOut.Remove(key);
        }

        // Multiplied and clamped rather than enumerated, so a product of many large cards never
        // overflows. For 3 sizes by 4 colours, count is 12; for 5,000 by 5,000 it stops at
        // 10,000,000.
        var count = effective.Count == 0 ? 0L : 1L;
        foreach (var card in effective)
        {
            count = Math.Min(count * card.Ticked.Count, 10_000_000L);
        }

        leftOutCount = leftOut.Count;
        // Each leave-out is a distinct existing cross, because Recompute drops any leave-out no
        // longer inside the cross first. Subtracting them from the clamped product can only reach
        // zero through the clamp, and the Max guards that case.
        total = (int)Math.Max(0, count - leftOutCount);

        var wanted = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<OptionRowModel>();
        // The wanted set is filled from the capped rows only. Above MostOptions, existing options
        // beyond the cap would read as removed, but confirming is blocked then anyway.
        foreach (var combo in Combinations(effective, MostOptions + leftOut.Count))
        {
            var key = KeyOf(effective, combo);
            if (leftOut.ContainsKey(key))
            {
                continue;
            }

            // Leave-outs are skipped before this check, so up to MostOptions shown rows are still
            // gathered when some of the early crosses are left out.
            if (rows.Count >= MostOptions)
            {
                break;
            }

            wanted.Add(key);
            existing.TryGetValue(key, out var present);
            var action = isEditing is false
                ? string.Empty
                : present is null ? localiser.Text(BulkCreateOptionsStringKeys.DrawerNewRow) : present.TypedStock > 0 ? formatter.Number(present.TypedStock, 3) : string.Empty;

            rows.Add(new OptionRowModel(
                key,
                string.Join(" / ", combo.Select(each => each.Name)),
                SuggestedSku(combo),
                action,
                isEditing && present is null ? OptionRowKind.Added : OptionRowKind.Kept,
                localiser.Text(BulkCreateOptionsStringKeys.DrawerRowLeaveOut, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["option"] = string.Join(" / ", combo.Select(each => each.Name)),
                })));
        }

        kept = 0;
        added = 0;
        removed = 0;
        removedTyped = 0;
        removedTypedStock = 0m;
        var namesTyped = new List<string>();
        if (isEditing)
        {
            // the removal comes from the table rather than from its own complement, because
            // an option whose value left its attribute would otherwise rest under the table
            // and read as if something were going to contradict the words
            added = rows.Count(row => row.Kind == OptionRowKind.Added);
            kept = rows.Count - added;
            foreach (var option in target?.Options ?? Array.Empty<BulkCreateExistingOption>())
            {
                // Keys go through Fold on both sides, so an existing option matches a cross
                // whatever the case or padding of its stored attribute and value.
                if (wanted.Contains(KeyOf(option.Coordinates)))
                {
                    continue;
                }

                removed++;
                if (option.HasTypedValues)
                {
                    removedTyped++;
                    removedTypedStock += option.TypedStock;
                    namesTyped.Add(string.Join(" / ", option.Coordinates.Select(each => each.Value)));
                }

                // a removal goes to the end of the table, so the table never reorders with
                // what is ticked and nothing a person has read moves under their cursor
                var name = string.Join(" / ", option.Coordinates.Select(each => each.Value));
                rows.Add(new OptionRowModel(
                    KeyOf(option.Coordinates),
                    name,
                    string.Empty,
                    option.TypedStock > 0 ? formatter.Number(option.TypedStock, 3) : string.Empty,
                    OptionRowKind.Removed,
                    name));
            }
        }

        // Only the first six names go into the question, while the count and the stock still cover
        // every such option.
        removedTypedNames = string.Join(", ", namesTyped.Take(6));

        // two cells across the table's width, working downward, which is the order a
        // person reads a list in
        var pairs = new List<OptionRowPair>((rows.Count + 1) / 2);
        for (var index = 0; index < rows.Count; index += 2)
        {
            pairs.Add(new OptionRowPair(rows[index], index + 1 < rows.Count ? rows[index + 1] : null));
        }

        RowPairs.ReplaceAll(pairs);
        LeftOutChips.ReplaceAll(leftOut.Take(LeftOutShown).Select(pair => new OptionLeftOutChip(
            pair.Key,
            string.Join(" / ", pair.Value.Select(each => each.Value)),
            localiser.Text(BulkCreateOptionsStringKeys.DrawerPutBack)))
            );

        var productName = target?.ProductName ?? string.Empty;
        willBeMadeText = isEditing
            ? localiser.Text(BulkCreateOptionsStringKeys.DrawerEditSummary, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["added"] = formatter.Count(added),
                ["removed"] = formatter.Count(removed),
                ["total"] = formatter.Count(rows.Count - removed),
            })
            : localiser.Plural(BulkCreateOptionsStringKeys.DrawerWillBeMade, total, Count(total));
        breakdownText = BreakdownOf(effective);
        rowsHeaderText = isEditing
            ? localiser.Text(BulkCreateOptionsStringKeys.DrawerEditRowsHeader, Product(productName))
            : localiser.Text(BulkCreateOptionsStringKeys.DrawerRowsHeader, Product(productName));
        editCountsText = isEditing
            ? localiser.Text(BulkCreateOptionsStringKeys.DrawerEditCounts, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["kept"] = formatter.Count(kept),
                ["added"] = formatter.Count(added),
                ["removed"] = formatter.Count(removed),
            })
            : string.Empty;

        foreach (var card in Cards)
        {
            card.Raise(nameof(OptionCardModel.CountText));
        }

        RebuildAddAnother();
        Notify(string.Empty);
    }

    string BreakdownOf(List<OptionCardModel> effective)
    {
        if (effective.Count == 0)
        {
            return string.Empty;
        }

        var parts = string.Join(" × ", effective.Select(card => formatter.Count(card.Ticked.Count) + " " + card.Name));
        return leftOutCount == 0
            ? localiser.Text(BulkCreateOptionsStringKeys.DrawerBreakdownNone, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["parts"] = parts,
            })
            : localiser.Plural(BulkCreateOptionsStringKeys.DrawerBreakdown, leftOutCount, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["parts"] = parts,
                ["count"] = formatter.Count(leftOutCount),
            });
    }

    // the suggested SKU, shown before the options are made so a wrong pattern is fixed
    // rather than corrected row by row after, empty where there is no SKU to build from
    string SuggestedSku(OptionValueChip[] combo)
    {
        var current = target;
        if (current?.FamilySku is not { Length: > 0 } family)
        {
            return string.Empty;
        }

        // The codes come in the card order, so the suggestion follows the attribute order of the
        // cross.
        return BulkCreateFamilies.SuggestedSku(vocabulary.SkuPattern, current.FamilySku, combo.Select(each => each.Code).ToList());
    }

    // the attributes not shown, for the add-another row, filtered afresh from the whole
    // list so a card that is removed returns
    void RebuildAddAnother()
    {
        var hidden = allCards.Where(card => Cards.Contains(card) is false).ToList();
        var chips = new List<OptionAddChip>();
        foreach (var card in hidden.Take(showAllAttributes ? hidden.Count : AddAnotherShown))
        {
            chips.Add(new OptionAddChip(card.Name, card.Name, false));
        }

        if (showAllAttributes is false && hidden.Count > AddAnotherShown)
        {
            // The overflow chip has an empty key and is marked as the more chip. The count covers
            // the hidden attributes beyond the first four.
            chips.Add(new OptionAddChip(string.Empty, MoreText(hidden.Count - AddAnotherShown), true));
        }

        AddAnotherChips.ReplaceAll(chips);
    }

    // the options an edit would take away, which are exactly those an opening option's
    // cross stopped wanting once the removals and leave-outs were applied
    IEnumerable<BulkCreateExistingOption> WantedAway()
    {
        var effective = EffectiveCards();
        var wantedKeys = new HashSet<string>(StringComparer.Ordinal);
        // Uses the same 5,000 cap as opening, so on larger products KeepTyped and the question's
        // values are worked out over that bounded set.
        foreach (var combo in Combinations(effective, 5_000))
        {
            var key = KeyOf(effective, combo);
            if (leftOut.ContainsKey(key) is false)
            {
                wantedKeys.Add(key);
            }
        }

        return (target?.Options ?? Array.Empty<BulkCreateExistingOption>())
            .Where(option => wantedKeys.Contains(KeyOf(option.Coordinates)) is false);
    }

    // the values of the options being removed that carry entered values, named in the
    // question. a value already ticked on a shown card is not offered again.
    string ValuesToKeep()
    {
        var values = new List<string>();
        foreach (var option in WantedAway().Where(each => each.HasTypedValues))
        {
            foreach (var coordinate in option.Coordinates)
            {
                var card = allCards.FirstOrDefault(each => string.Equals(each.Name, coordinate.Attribute, StringComparison.OrdinalIgnoreCase));
                // A value only counts as still ticked when its card is shown. A card that is not
                // showing is offered as a value to keep.
                if (card is not null && Cards.Contains(card) && card.Ticked.Any(each => string.Equals(Fold(each.Name), Fold(coordinate.Value), StringComparison.Ordinal)))
                {
                    continue;
                }

                if (values.Contains(coordinate.Value, StringComparer.OrdinalIgnoreCase) is false)
                {
                    values.Add(coordinate.Value);
                }
            }
        }

        // Up to four values are named, each once regardless of case.
        return string.Join(", ", values.Take(4));
    }

    Dictionary<string, string> Count(int count) => new(StringComparer.Ordinal) { ["count"] = formatter.Count(count) };

    static Dictionary<string, string> Product(string name) => new(StringComparer.Ordinal) { ["product"] = name };
}
