using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One pick in a list: the domain's number and the words shown for it.</summary>
/// <param name="Value">Exactly what the domain stores.</param>
/// <param name="Name">What a person reads.</param>
public sealed record WarrantyChoice(int Value, string Name);

/// <summary>
/// One editable row of the cover list.
/// </summary>
/// <remarks>
/// A class rather than a record because a list cell is edited in place.
/// </remarks>
public sealed class WarrantyCoverRow : LocalisedViewModel
{
    private readonly Action<WarrantyCoverRow> edited;
    private WarrantyChoice unit;
    private WarrantyChoice rule;
    private WarrantyChoice who;
    private string name = string.Empty;
    private string lengthText = string.Empty;

    /// <summary>Shown when this line is why the form will not save.</summary>
    public string Problem { get; internal set; } = string.Empty;

    /// <summary>The accessible names of the row's controls.</summary>
    public string NameBoxName { get; internal set; } = string.Empty;
    public string LengthBoxName { get; internal set; } = string.Empty;
    public string UnitBoxName { get; internal set; } = string.Empty;
    public string RuleBoxName { get; internal set; } = string.Empty;
    public string ForBoxName { get; internal set; } = string.Empty;
    public string RemoveName { get; internal set; } = string.Empty;

    internal WarrantyCoverRow(
        WarrantyCoverKind kind,
        WarrantyChoice unit,
        WarrantyChoice rule,
        WarrantyChoice who,
        Action<WarrantyCoverRow> edited)
    {
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(who);
        ArgumentNullException.ThrowIfNull(edited);
        Kind = kind;
        this.unit = unit;
        this.rule = rule;
        this.who = who;
        this.edited = edited;
    }

    /// <summary>What kind of cover this is.</summary>
    public WarrantyCoverKind Kind { get; private set; }

    /// <summary>What the cover is called.</summary>
    public string Name
    {
        get => name;
        set
        {
            // Null becomes empty, so the getter never hands a null to the view or to Check.
            value ??= string.Empty;
            // An unchanged value raises nothing, so rewriting the same text during a load or a
            // binding round trip neither notifies nor marks the form edited.
            if (string.Equals(name, value, StringComparison.Ordinal))
            {
                return;
            }

            name = value;
            Notify();
            edited(this);
        }
    }

    /// <summary>How long, as typed. Not validated here, because half-typed is a normal state.</summary>
    public string LengthText
    {
        get => lengthText;
        set
        {
            value ??= string.Empty;
            if (string.Equals(lengthText, value, StringComparison.Ordinal))
            {
                return;
            }

            lengthText = value;
            Notify();
            edited(this);
        }
    }

    /// <summary>The unit the length is counted in.</summary>
    public WarrantyChoice Unit
    {
        get => unit;
        set
        {
            // A null pick is ignored, so the row always holds a choice and Check, Contribute and
            // ChoiceOf always have a value to read.
            if (value is null || Equals(unit, value))
            {
                return;
            }

            unit = value;
            Notify();
            edited(this);
        }
    }

    /// <summary>When the cover starts: from the sale, or from a date.</summary>
    public WarrantyChoice Rule
    {
        get => rule;
        set
        {
            if (value is null || Equals(rule, value))
            {
                return;
            }

            rule = value;
            Notify();
            edited(this);
        }
    }

    /// <summary>Only asked where devices are tracked.</summary>
    public WarrantyChoice For
    {
        get => who;
        set
        {
            if (value is null || Equals(who, value))
            {
                return;
            }

            who = value;
            Notify();
            edited(this);
        }
    }

    /// <summary>True when the row holds a problem to show.</summary>
    public bool HasProblem => Problem.Length > 0;

    /// <summary>True when the name is empty or too long.</summary>
    public bool NameInvalid { get; internal set; }

    /// <summary>True when the length is not a whole number in range.</summary>
    public bool LengthInvalid { get; internal set; }

    /// <summary>Points the row at another saved cover without raising edits.</summary>
    internal void Reset(
        WarrantyCoverKind kind,
        WarrantyChoice newUnit,
        WarrantyChoice newRule,
        WarrantyChoice newWho)
    {
        // Writes the fields directly: nothing is notified and no edit is raised. The caller must
        // announce the change afterwards.
        Kind = kind;
        unit = newUnit;
        rule = newRule;
        who = newWho;
    }

    /// <summary>Swaps the picks under a row showing the same line, in the other language.</summary>
    internal void Rebind(WarrantyChoice newUnit, WarrantyChoice newRule, WarrantyChoice newWho)
    {
        // Like Reset, this raises nothing. The caller announces the words, which also re-announces
        // the three picks.
        unit = newUnit;
        rule = newRule;
        who = newWho;
    }

    internal void AnnounceProblem()
    {
        Notify(nameof(Problem));
        Notify(nameof(HasProblem));
        Notify(nameof(NameInvalid));
        Notify(nameof(LengthInvalid));
    }

    internal void AnnounceWords()
    {
        Notify(nameof(NameBoxName));
        Notify(nameof(LengthBoxName));
        Notify(nameof(UnitBoxName));
        Notify(nameof(RuleBoxName));
        Notify(nameof(ForBoxName));
        Notify(nameof(RemoveName));
        Notify(nameof(Unit));
        Notify(nameof(Rule));
        Notify(nameof(For));
    }

    protected override void Resolve()
    {
        // Resolved by the editor that owns the rows: the words it hands to a row
        // belong to the form a row sits on, not to the row.
    }
}

/// <summary>
/// The covers one place carries, edited as lines, plus the terms they print
/// under.
/// </summary>
public sealed partial class WarrantyCoversEditor : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly Action edited;
    private readonly Func<bool> offersExpiry;
    private readonly Func<bool> tracksSerials;

    /// <summary>
    /// True for the short form: no intro, no terms and no closing line.
    /// </summary>
    private readonly bool compact;

    private WarrantyChoice[] unitChoices;
    private WarrantyChoice[] ruleChoices;
    private WarrantyChoice[] forChoices;
    private bool loading;

    private readonly ObservableCollection<WarrantyCoverRow> rows = new();
    private string introBase = string.Empty;
    private string introFor = string.Empty;
    private string terms = string.Empty;

    /// <summary>What the typed covers work out to, per kind of device.</summary>
    public WarrantyGivenSummary Given { get; } = new();

    public string EmptyText { get; private set; } = string.Empty;
    public string ColumnFor { get; private set; } = string.Empty;
    public string ColumnCover { get; private set; } = string.Empty;
    public string ColumnLength { get; private set; } = string.Empty;
    public string ColumnStarts { get; private set; } = string.Empty;
    public string AddLabel { get; private set; } = string.Empty;
    public string TermsLabel { get; private set; } = string.Empty;
    public string TermsHint { get; private set; } = string.Empty;
    public string ClosingHint { get; private set; } = string.Empty;
    public string ExpiryHint { get; private set; } = string.Empty;
    public string ProblemSummary { get; private set; } = string.Empty;

    public WarrantyCoversEditor(
        ILocaliser localiser,
        Action edited,
        Func<bool> offersExpiry,
        Func<bool>? tracksSerials = null,
        bool compact = false)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(offersExpiry);
        this.localiser = localiser;
        this.edited = edited;
        this.offersExpiry = offersExpiry;
        // With no tracking callback, the device pick is never shown and new rows default to every
        // device.
        this.tracksSerials = tracksSerials ?? (() => false);
        this.compact = compact;

        unitChoices = Array.Empty<WarrantyChoice>();
        ruleChoices = Array.Empty<WarrantyChoice>();
        forChoices = Array.Empty<WarrantyChoice>();
        // Fills the choice arrays before any row can be made. ChoiceOf indexes the first entry, so
        // it would throw on the empty arrays set above.
        Resolve();

        // Subscribed after Resolve, so the constructor raises no shape notices. Every add, remove
        // or trim after this point refreshes the visibility flags and the summary.
        rows.CollectionChanged += (_, _) =>
        {
            AnnounceShape();
            RefreshSummary();
        };
    }

    public ObservableCollection<WarrantyCoverRow> Rows => rows;

    public IReadOnlyList<WarrantyChoice> UnitChoices => unitChoices;

    public IReadOnlyList<WarrantyChoice> RuleChoices => ruleChoices;

    public IReadOnlyList<WarrantyChoice> ForChoices => forChoices;

    /// <summary>
    /// The pick only exists where devices are split per serial number.
    /// </summary>
    public bool ShowsFor => tracksSerials.Invoke();

    /// <summary>The summary only shows where it would say something.</summary>
    public bool ShowsGiven => ShowsFor && HasRows;

    /// <summary>False on the compact form.</summary>
    public bool ShowsIntro => !compact;

    /// <summary>The closing line only shows in the full form, once there are rows.</summary>
    public bool ShowsClosing => !compact && HasRows;

    public bool IsEmpty => rows.Count == 0;

    public bool HasRows => rows.Count > 0;

    /// <summary>
    /// Terms show in the full form once there is a cover or some text to show.
    /// </summary>
    public bool ShowsTerms => !compact && (HasRows || terms.Trim().Length > 0);

    /// <summary>Only while the list is empty, where expiry is offered.</summary>
    public bool ShowsExpiryHint => IsEmpty && offersExpiry();

    public string Terms
    {
        get => terms;
        set
        {
            value ??= string.Empty;
            if (string.Equals(terms, value, StringComparison.Ordinal))
            {
                return;
            }

            terms = value;
            // ShowsTerms depends on the text, so typing into an empty terms box with no rows can
            // make the section appear.
            Notify(nameof(ShowsTerms));
            if (!loading)
            {
                edited();
            }
        }
    }

    /// <summary>The intro, with the device sentence added where the pick is shown.</summary>
    public string IntroText =>
        ShowsFor ? $"{introBase} {introFor}" : introBase;

    /// <summary>Fills the list from saved covers and terms.</summary>
    public void Load(IReadOnlyList<WarrantyCover>? covers, string? termsText)
    {
        // While this is set, row edits and terms changes do not call edited, so filling the form
        // never marks it changed. The row callback checks the same flag.
        loading = true;
        try
        {
            var source = covers ?? Array.Empty<WarrantyCover>();
            for (var index = 0; index < source.Count; index++)
            {
                var cover = source[index];
                var unit = ChoiceOf(unitChoices, (int)cover.Unit);
                var rule = ChoiceOf(ruleChoices, (int)cover.StartRule);
                var who = ChoiceOf(forChoices, (int)cover.For);
                // Rows already in the list are reused in order, so bound cells keep their
                // instances. Only the tail is added or removed.
                if (index < rows.Count)
                {
                    // Reuse the existing row rather than replacing it.
                    rows[index].Reset(cover.Kind, unit, rule, who);
                    rows[index].Name = cover.Name;
                    rows[index].LengthText = cover.Length.ToString(CultureInfo.InvariantCulture);
                    // A reused row may still carry marks from an earlier check. They are cleared
                    // here because setting Name does not clear them while loading.
                    rows[index].NameInvalid = false;
                    rows[index].LengthInvalid = false;
                    rows[index].Problem = string.Empty;

                    rows[index].AnnounceProblem();
                    rows[index].AnnounceWords();
                    continue;
                }

                var row = NewRow(cover.Kind, unit, rule, who);
                row.Name = cover.Name;
                row.LengthText = cover.Length.ToString(CultureInfo.InvariantCulture);
                rows.Add(row);
            }

            // Drops the rows left over from a longer earlier list. Clear, which loads nothing,
            // empties the list this way.
            while (rows.Count > source.Count)
            {
                rows.RemoveAt(rows.Count - 1);
            }

            // Written to the field, not the property, so no edit is raised. That is why Terms and
            // ShowsTerms are notified by hand.
            terms = termsText ?? string.Empty;
            Notify(nameof(Terms));
            Notify(nameof(ShowsTerms));
        }
        finally
        {
            // Reset in finally so an exception part way through cannot leave the editor ignoring
            // every later edit.
            loading = false;
        }

        // The totals are derived, not remembered, so loading is what settles them.
        TrackingChanged();
    }

    /// <summary>
    /// Serial tracking changed; refreshes what depends on it.
    /// </summary>
    public void TrackingChanged()
    {
        Notify(nameof(ShowsFor));
        Notify(nameof(IntroText));
        Notify(nameof(ShowsGiven));
        RefreshSummary();
    }

    /// <summary>Empties the list and the terms.</summary>
    public void Clear() => Load(null, null);

    /// <summary>
    /// Adds a new cover line and returns it.
    /// </summary>
    public WarrantyCoverRow AddCover()
    {
        // Where devices are tracked, a new line defaults to new devices. Otherwise it applies to
        // every device, since the pick is hidden.
        var who = ShowsFor ? WarrantyCoverFor.NewDevices : WarrantyCoverFor.EveryDevice;
        var row = NewRow(WarrantyCoverKind.Other, ChoiceOf(unitChoices, 2), ChoiceOf(ruleChoices, 1), ChoiceOf(forChoices, (int)who));
        rows.Add(row);
        edited();
        return row;
    }

    public void Remove(WarrantyCoverRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // edited is raised only when the row was actually in the list.
        if (rows.Remove(row))
        {
            edited();
        }
    }

    /// <summary>
    /// The lines as domain covers, or null when any line cannot be read.
    /// </summary>
    public IReadOnlyList<WarrantyCover>? ToCovers()
    {
        var covers = new List<WarrantyCover>();
        foreach (var row in rows)
        {
            if (!TryRead(row, out var cover))
            {
                // All or nothing: a single unreadable line makes the whole list null rather than
                // returning a partial list.
                return null;
            }

            covers.Add(cover);
        }

        return covers;
    }

    /// <summary>
    /// Marks each line whose name or length is wrong; true when all are right.
    /// </summary>
    public bool Check()
    {
        var allGood = true;
        foreach (var row in rows)
        {
            // The name is counted after trimming, so it must be 1 to 60 characters. "   " fails,
            // while "  Screen  " counts as 6.
            var nameGood = row.Name.Trim().Length > 0 && row.Name.Trim().Length <= 60;

            // The upper bound depends on the unit. With no unit, the months limit applies. "0"
            // always fails.
            var lengthGood = TryLength(row, out var length)
                && length >= 1
                && length <= WarrantyCover.MaxLength(row.Unit?.Value is int value ? (WarrantyUnit)value : WarrantyUnit.Month);

            row.NameInvalid = !nameGood;
            row.LengthInvalid = !lengthGood;
            // Every failing row shows the same summary sentence. The two flags say which box is
            // wrong.
            row.Problem = nameGood && lengthGood ? string.Empty : ProblemSummary;
            row.AnnounceProblem();

            allGood &= nameGood && lengthGood;
        }

        return allGood;
    }

    /// <summary>
    /// Adds the lines and the terms to the snapshot the form compares to tell
    /// whether anything changed.
    /// </summary>
    public void Contribute(StringBuilder text)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (var row in rows)
        {
            // The \x1f separator keeps neighbouring fields apart in the snapshot, so a name "ab"
            // with length "1" differs from name "a" with length "b1". A null pick appends nothing.
            text.Append(row.Kind).Append('\x1f').Append(row.Name).Append('\x1f')
                .Append(row.LengthText).Append('\x1f').Append(row.Unit?.Value).Append('\x1f')
                .Append(row.Rule?.Value).Append('\x1f').Append(row.For?.Value).Append('\x1f');
        }

        // The bar marks where the rows end and the terms begin. Terms are appended even when the
        // list is empty.
        text.Append('|').Append(terms).Append('\x1f');
    }

    public void ClearProblems()
    {
        // Only rows carrying a mark are touched, so an edit does not re-announce every row.
        foreach (var row in rows.Where(each => each.HasProblem || each.NameInvalid || each.LengthInvalid))
        {
            row.NameInvalid = false;
            row.LengthInvalid = false;
            row.Problem = string.Empty;
            row.AnnounceProblem();
        }
    }

    protected override void Resolve()
    {
        EmptyText = localiser.Text(WarrantyStringKeys.EditorEmpty);
        introBase = localiser.Text(WarrantyStringKeys.EditorIntro);
        introFor = localiser.Text(WarrantyStringKeys.EditorIntroFor);
        ColumnFor = localiser.Text(WarrantyStringKeys.ColumnFor);
        ColumnCover = localiser.Text(WarrantyStringKeys.ColumnCover);
        ColumnLength = localiser.Text(WarrantyStringKeys.ColumnLength);
        ColumnStarts = localiser.Text(WarrantyStringKeys.ColumnStarts);

        AddLabel = localiser.Text(WarrantyStringKeys.EditorAdd);
        TermsLabel = localiser.Text(WarrantyStringKeys.EditorTerms);
        TermsHint = localiser.Text(WarrantyStringKeys.EditorTermsHint);
        ClosingHint = localiser.Text(WarrantyStringKeys.EditorClosing);
        ExpiryHint = localiser.Text(WarrantyStringKeys.EditorExpiryHint);
        ProblemSummary = localiser.Text(WarrantyStringKeys.EditorProblem);

        // Resolve builds new choice instances each time it runs, with the words of the current
        // language. Existing rows still point at the old ones until rebound below.
        unitChoices = new WarrantyChoice[]
        {
            new((int)WarrantyUnit.Day, localiser.Text(WarrantyStringKeys.UnitDays)),
            new((int)WarrantyUnit.Month, localiser.Text(WarrantyStringKeys.UnitMonths)),
            new((int)WarrantyUnit.Year, localiser.Text(WarrantyStringKeys.UnitYears)),
        };

        ruleChoices = new WarrantyChoice[]
        {
            new((int)WarrantyStartRule.FromSale, localiser.Text(WarrantyStringKeys.RuleFromSale)),
            new((int)WarrantyStartRule.FromDate, localiser.Text(WarrantyStringKeys.RuleFromDate)),
        };

        forChoices = new WarrantyChoice[]
        {
            new((int)WarrantyCoverFor.NewDevices, localiser.Text(WarrantyStringKeys.ForNew)),
            new((int)WarrantyCoverFor.UsedDevices, localiser.Text(WarrantyStringKeys.ForUsed)),
            new((int)WarrantyCoverFor.EveryDevice, localiser.Text(WarrantyStringKeys.ForEvery)),
        };

        Notify(nameof(UnitChoices));
        Notify(nameof(RuleChoices));
        Notify(nameof(ForChoices));
        // Rebinding keeps each row's stored number and swaps only the words. A missing pick falls
        // back to a default value.
        foreach (var row in rows)
        {
            // Re-pick the correct one for the other language; what the number
            // box and the words after it mean does not change with the language.
            row.Rebind(
                ChoiceOf(unitChoices, row.Unit?.Value ?? (int)WarrantyUnit.Month),
                ChoiceOf(ruleChoices, row.Rule?.Value ?? (int)WarrantyStartRule.FromSale),
                ChoiceOf(forChoices, row.For?.Value ?? (int)WarrantyCoverFor.EveryDevice));
            Name(row);
            row.AnnounceWords();
        }

        Notify(nameof(IntroText));
        RefreshSummary();
    }

    private WarrantyCoverRow NewRow(
        WarrantyCoverKind kind,
        WarrantyChoice unit,
        WarrantyChoice rule,
        WarrantyChoice who)
    {
        var row = new WarrantyCoverRow(kind, unit, rule, who, _ =>
        {
            // Any edit outside a load clears the marks on every row, not just the edited one. The
            // marks reappear only when Check runs again.
            if (!loading)
            {
                ClearProblems();
                RefreshSummary();
                edited();
            }
        });
        // A new row gets its accessible names at creation. Later language changes reach it through
        // Resolve.
        Name(row);
        return row;
    }

    private void Name(WarrantyCoverRow row)
    {
        row.NameBoxName = ColumnCover;
        row.LengthBoxName = ColumnLength;
        row.UnitBoxName = localiser.Text(WarrantyStringKeys.ColumnUnit);
        row.RuleBoxName = ColumnStarts;
        row.ForBoxName = ColumnFor;
        row.RemoveName = localiser.Text(WarrantyStringKeys.EditorRemove);
    }

    /// <summary>
    /// The choice with this value, or the first one when none has it.
    /// </summary>
    private static WarrantyChoice ChoiceOf(WarrantyChoice[] choices, int value) =>
        choices.FirstOrDefault(choice => choice.Value == value) ?? choices[0];

    /// <summary>
    /// The row as a cover: a name, a whole length from one up to what its unit allows, and its unit, start rule and
    /// devices; false while any of them does not read.
    /// </summary>
    private static bool TryRead(WarrantyCoverRow row, out WarrantyCover cover)
    {
        cover = null!;
        var name = row.Name.Trim();
        if (name.Length == 0 || row.Unit is not { } unit || !TryLength(row, out var length)) return false;
        var unitKind = (WarrantyUnit)unit.Value;
        if (length < 1 || length > WarrantyCover.MaxLength(unitKind)) return false;
        cover = new WarrantyCover(row.Kind, name, length, unitKind,
            (WarrantyStartRule)(row.Rule?.Value ?? (int)WarrantyStartRule.FromSale))
        {
            For = (WarrantyCoverFor)(row.For?.Value ?? (int)WarrantyCoverFor.EveryDevice),
        };
        return true;
    }

    private static bool TryLength(WarrantyCoverRow row, out int length) =>
        int.TryParse(row.LengthText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length);

    private void AnnounceShape()
    {
        Notify(nameof(IsEmpty));
        Notify(nameof(HasRows));
        Notify(nameof(ShowsTerms));
        Notify(nameof(ShowsClosing));
        Notify(nameof(ShowsGiven));
        Notify(nameof(ShowsExpiryHint));
    }

    private void RefreshSummary()
    {
        // Without the device pick or without rows there is nothing to summarise, so the summary is
        // emptied instead.
        if (!ShowsFor || rows.Count == 0)
        {
            Given.Clear();
            return;
        }

        var covers = new List<WarrantyCover>();
        foreach (var row in rows)
        {
            // Unlike ToCovers, unreadable lines are skipped here, so the summary still shows what
            // the readable lines give while the user is mid-typing.
            if (TryRead(row, out var cover))
            {
                covers.Add(cover);
            }
        }

        Given.Show(localiser, covers);
    }
}
