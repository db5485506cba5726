using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using AvaloniaBrush = Avalonia.Media.IBrush;

namespace TalroVia.Presentation.Features.Interchange;

public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
    /// <summary>What a check hands its off-thread pass for the pictures: the assessor, the attach, free-room, time
    /// and other-computer probes, each absent when the page has none.</summary>
    private sealed record CheckInputs(
        Func<ImportSelection, bool, ImportPictureAssessment>? assessPictures,
        Func<System.Threading.CancellationToken, Task<bool>>? attachOf,
        Func<long?>? roomOf,
        ImportPictureTimer? pictureTimer,
        Func<bool>? othersOf);

    private sealed partial class amc
    {
        /// <summary>The check's picture inputs and the plan it judges.</summary>
        internal CheckInputs oin = null!;
        internal ImportPlan planned = null!;

        internal async Task<(CheckData, long?, TimeSpan?, bool, bool)> CheckAsync()
        {
            // When there is no picture assessment, "here" is true without asking, so the attach
            // query runs only when pictures are being assessed.
            bool here = oin.assessPictures == null || await AttachesHereOf(oin.attachOf).ConfigureAwait(false);
            Func<ImportSelection, ImportPictureAssessment>? assess = oin.assessPictures == null
                ? null
                : selection => oin.assessPictures(selection, here);
            CheckData data = CheckData.Build(planned, assess);
            // Free room is read only when pictures are assessed and attach here; otherwise it
            // stays null and the caller gets no room figure.
            long? room = assess != null && here ? oin.roomOf?.Invoke() : null;
            // Tuple order: check data, room, picture time, whether other computers matter (only
            // when attaching here), and whether pictures are assessed but not attached here. The
            // last two are never both true.
            return (data,
                    room,
                    TimePictures(data, oin.pictureTimer),
                    assess != null && here && OtherComputersOf(oin.othersOf),
                    assess != null && !here);
        }
    }

    private sealed class RootFilter
    {
        public HashSet<string> created = null!;

        internal bool IsRoot(NewCategory each)
        {
            // A category counts as a root when it has no parent, or when its parent is not among
            // those being created, so a parent that already exists in the catalogue still makes it
            // a root.
            return each.ParentPath == null || !created.Contains(each.ParentPath);
        }
    }

    private sealed class ChildFilter
    {
        public NewCategory root = null!;

        internal bool IsChild(NewCategory each)
        {
            // Parent paths match case-sensitively, unlike attribute names, which ignore case.
            return string.Equals(each.ParentPath, root.Path, StringComparison.Ordinal);
        }
    }

    private sealed class AttributeFilter
    {
        public string attribute = null!;

        internal bool IsAttribute(NewAttribute each)
        {
            // Attribute names match ignoring case, so "Colour" and "colour" count as one
            // attribute.
            return string.Equals(each.Name, attribute, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsValueOf(NewAttributeValue each)
        {
            return string.Equals(each.Attribute, attribute, StringComparison.OrdinalIgnoreCase);
        }
    }

    private enum CheckState
    {
        NotRun,
        Running,
        Finished
    }

    private enum SaveResult
    {
        Saved,
        Dismissed,
        Failed
    }

    private enum StepRead
    {
        NotRun,
        Running,
        Finished
    }
}

/// <summary>Which file column a catalogue field is read from — and the name it carries on screen.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed record ColumnTarget(string? Column, string Text, string Detail, string Group);

/// <summary>
/// One column of the file to match, on the columns page. Its dropdown opens at <see cref="Automatic"/>.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed class ColumnMatchRow : INotifyPropertyChanged
{
    private readonly Action<ColumnMatchRow> changed;
    private ColumnTarget selected;

    public ColumnMatchRow(int index, string header, string examples,
                          IReadOnlyList<ColumnTarget> choices, ColumnTarget automatic, bool namesAColumn,
                          string pickName, Action<ColumnMatchRow> changed)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(examples);
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(automatic);
        ArgumentNullException.ThrowIfNull(changed);
        Index        = index;
        Header       = header;
        Examples     = examples;
        Choices      = choices;
        Automatic    = automatic;
        NamesAColumn = namesAColumn;
        PickName     = pickName;
        this.changed = changed;
        // The dropdown starts on the automatic target, so IsAutomatic is true until the user picks
        // another one.
        selected     = automatic;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Index { get; }
    public string Header { get; }
    public string Examples { get; }
    public IReadOnlyList<ColumnTarget> Choices { get; }

    /// <summary>The column the importer would have chosen — and the one the dropdown starts on.</summary>
    public ColumnTarget Automatic { get; }

    /// <summary>True where the header cell names its column itself.</summary>
    public bool NamesAColumn { get; }

    public string PickName { get; }

    /// <summary>
    /// Compares by reference, not by value: an equal target built elsewhere does not count as
    /// automatic.
    /// </summary>
    public bool IsAutomatic => ReferenceEquals(selected, Automatic);

    public ColumnTarget Selected
    {
        get => selected;
        set
        {
            // A null pick from the dropdown is ignored and does not clear the choice. Picking the
            // same instance again raises nothing and does not call back.
            if (value is null || ReferenceEquals(value, selected)) return;
            selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            // The callback runs after the change is raised, so the owner sees the new Selected.
            changed(this);
        }
    }

    /// <summary>Puts the dropdown on <paramref name="target"/> without calling back.</summary>
    internal void Reset(ColumnTarget target)
    {
        // Same instance, no notice. Unlike the setter, a null target is not rejected here.
        if (ReferenceEquals(target, selected)) return;
        selected = target;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
    }
}

/// <summary>One required column's line on the columns page.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed record RequiredColumnLine(string Column, string Label, string Status, StatusTone Tone);

/// <summary>One choice in a name match's dropdown: its words on screen and the value it stands for.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed record NameChoice(string Text, string Value);

/// <summary>A caption above a run of matches, asked about all at once.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed record NameHeadingRow(string Text);

/// <summary>
/// One name from the list to match, with a dropdown of choices. The dropdown opens at the first choice.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed class NameMatchRow : INotifyPropertyChanged
{
    private readonly Action<NameMatchRow> changed;
    private NameChoice selected;

    internal NameMatchRow(NameKind kind, string? attribute, string typed, int rows, string rowsText,
                          IReadOnlyList<NameChoice> choices, NameChoice? suggestion, string suggestionText,
                          string suggestionName, string pickName, Action<NameMatchRow> changed)
    {
        Kind           = kind;
        Attribute      = attribute;
        Typed          = typed;
        Rows           = rows;
        RowsText       = rowsText;
        Choices        = choices;
        Suggestion     = suggestion;
        SuggestionText = suggestionText;
        SuggestionName = suggestionName;
        PickName       = pickName;
        this.changed   = changed;
        // Choices must hold at least one entry; an empty list throws here.
        selected = choices[0];
        // The suggestion command is enabled only when there is a suggestion, and it calls back
        // like a user pick.
        UseSuggestionCommand = new SetupPartCommand(() => Choose(Suggestion!, announce: true), () => Suggestion is not null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public NameKind Kind { get; }

    public string? Attribute { get; }

    /// <summary>The exact words as the list spells them.</summary>
    public string Typed { get; }

    public int Rows { get; }

    public string RowsText { get; }

    public IReadOnlyList<NameChoice> Choices { get; }

    public NameChoice? Suggestion { get; }
    public bool HasSuggestion => Suggestion is not null;

    public string SuggestionText { get; }

    public string SuggestionName { get; }

    public string PickName { get; }

    public ICommand UseSuggestionCommand { get; }

    public NameChoice Selected
    {
        get => selected;
        set
        {
            // Compares by value, since NameChoice is a record: a new choice with the same text and
            // value counts as no change.
            if (value is null || value.Equals(selected)) return;
            Choose(value, announce: true);
        }
    }

    /// <summary>True when there is a suggestion to put the dropdown on — i.e. it is not already on it.</summary>
    internal bool OffersSuggestion => Suggestion is not null && !Suggestion.Equals(selected);

    internal void Choose(NameChoice choice, bool announce)
    {
        if (choice.Equals(selected)) return;
        selected = choice;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        // With announce false the screen updates but the owner is not told, for changes the owner
        // makes itself.
        if (announce) changed(this);
    }
}

/// <summary>
/// One kind of list on the match-the-names page: its heading, a line and a note about it, and the
/// matches to make, with headings between them.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public sealed class NameCard : INotifyPropertyChanged
{
    private int suggestionCount;
    private string useAllText = string.Empty;

    internal NameCard(ProductImportWords words, NameKind kind, string heading, string line, string note,
                      IReadOnlyList<object> rows)
    {
        Words    = words;
        Kind     = kind;
        Heading  = heading;
        Line     = line;
        Note     = note;
        Rows     = rows;
        // UseAll is read when the command runs, not when the card is built, so it can be set after
        // construction.
        UseAllCommand = new SetupPartCommand(() => UseAll?.Invoke(this), () => suggestionCount > 0);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ProductImportWords Words { get; }

    public NameKind Kind { get; }

    public string Heading { get; }
    public string Line { get; }
    public bool HasLine => Line.Length > 0;
    public string Note { get; }
    public bool HasNote => Note.Length > 0;
    /// <summary>Matches and headings, in the order shown.</summary>
    public IReadOnlyList<object> Rows { get; }

    public IEnumerable<NameMatchRow> Matches => Rows.OfType<NameMatchRow>();

    public string UseAllText => useAllText;

    /// <summary>False when there is no suggestion to use.</summary>
    public bool HasSuggestions => suggestionCount > 0;

    public ICommand UseAllCommand { get; }

    internal Action<NameCard>? UseAll { get; set; }

    /// <summary>
    /// The button text and its enabled state change together; the command is re-queried so the
    /// button enables or disables at once.
    /// </summary>
    internal void SetSuggestions(int count, string text)
    {
        suggestionCount = count;
        useAllText = text;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseAllText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSuggestions)));
        (UseAllCommand as SetupPartCommand)?.Raise();
    }
}

/// <summary>One row of the pick page, which can be switched on or off.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed class PickRow : INotifyPropertyChanged
{
    private readonly Action<PickRow> toggled;

    internal const int IndentStep = 16;

    /// <summary>Three-state rather than two, so a row that is only partly on says so.</summary>
    private bool? state = true;

    /// <summary>What the filter matches.</summary>
    internal string Search { get; set; } = string.Empty;

    internal PickRow(int index, string key, int depth, bool isNone, int products, int variants,
                     PickKind kind, Action<PickRow> toggled)
    {
        Index     = index;
        Key       = key;
        Depth     = depth;
        IsNone    = isNone;
        Products  = products;
        Variants  = variants;
        Kind      = kind;
        this.toggled = toggled;
        Name      = string.Empty;
        CountText = string.Empty;
        PillText  = string.Empty;
        Hint      = string.Empty;
        // Each level indents 16 pixels, so depth 2 gives a left margin of 32.
        Indent    = new Thickness(depth * IndentStep, 0, 0, 0);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal int Index { get; }

    public string Key { get; }

    /// <summary>Levels in.</summary>
    public int Depth { get; }

    public Thickness Indent { get; }

    public bool IsNone { get; }

    public int Products { get; }

    public int Variants { get; }

    public PickKind Kind { get; }

    public string Name { get; private set; }

    public string CountText { get; private set; }

    public string PillText { get; private set; }

    /// <summary>
    /// New rows show an info pill; every other kind shows a warning.
    /// </summary>
    public StatusTone PillTone => Kind == PickKind.New ? StatusTone.Info : StatusTone.Warn;

    public string Hint { get; private set; }

    public bool HasPill => PillText.Length > 0;

    public bool? IsChecked
    {
        get => state;
        // The value the checkbox sends is ignored. The owner decides the new state and shows it
        // through Show, so clicking a partly-on row does not leave it at whatever the checkbox
        // chose.
        set => toggled(this);
    }

    /// <summary>Whether this one is being brought in.</summary>
    public bool IsOn => state == true;

    /// <summary>True while only part of what is under the row has been chosen.</summary>
    public bool IsPartly => state is null;

    internal void Show(bool? value)
    {
        // Nullable comparison, so moving between null and false still counts as a change.
        if (state == value) return;
        state = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPartly)));
    }

    internal void Relabel(string name, string countText, string pillText, string hint)
    {
        Name      = name;
        CountText = countText;
        PillText  = pillText;
        Hint      = hint;
        // An empty property name tells bindings that every property may have changed, which covers
        // the four labels and HasPill at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
