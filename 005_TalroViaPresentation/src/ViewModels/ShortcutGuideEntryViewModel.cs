using System.Globalization;
using FluentIcons.Common;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One keycap of a chord, so the view can draw each keycap itself.
/// </summary>
/// <param name="Text">The keycap's word — "Ctrl" or "F2".</param>
/// <param name="IsKey">Whether this keycap is the chord's key rather than a
/// modifier. The last keycap is always the key; a chord bound without a
/// modifier is a key on its own.</param>
public sealed record ShortcutGuideKeyCap(string Text, bool IsKey);

/// <summary>
/// One row of the shortcut guide: the command, its name, and the chord that
/// runs it, with the name split about a search match.
/// </summary>
public sealed class ShortcutGuideEntryViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly Func<ILocaliser, string> name;
    private readonly ShortcutChord chord;

    public ShortcutGuideEntryViewModel(ILocaliser localiser, ShortcutBinding binding)
        : this(localiser, binding.Command, l => l.Text(SalesText.KeyFor(binding.Command)), binding.Chord)
    {
    }

    /// <summary>
    /// Takes the entry's name as a function, so an entry can be named other than
    /// by its command.
    /// </summary>
    /// <param name="method">Set when this entry runs a tender's shortcut.</param>
    internal ShortcutGuideEntryViewModel(ILocaliser localiser, SalesCommand command, Func<ILocaliser, string> name, ShortcutChord chord, TenderShortcut? method = null)
    {
        // The chord is a value and is not checked; the name function is called on every Resolve
        // and must not be null.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(name);

        this.localiser = localiser;
        this.name = name;
        this.chord = chord;
        Command = command;
        Method = method;
        // Every text property starts empty so none is null before Resolve fills them in.
        Name = NameBefore = string.Empty;
        NameMatch = NameAfter = string.Empty;
        Keystroke = string.Empty;
        Keys = [];
        // Called once here and again whenever the language changes, so names and chord text always
        // follow the current language.
        Resolve();
    }

    public SalesCommand Command { get; }

    /// <summary>Set for a tender's entry; <c>null</c> for any other.</summary>
    public TenderShortcut? Method { get; }

    public ShortcutChord Chord => chord;

    /// <summary>The entry's name in the current language.</summary>
    public string Name { get; private set; }

    /// <summary>The chord spelled out: "Ctrl + Q", "F2".</summary>
    public string Keystroke { get; private set; }

    /// <summary>The chord as keycaps, the last one being the key.</summary>
    public IReadOnlyList<ShortcutGuideKeyCap> Keys { get; private set; }

    /// <summary>The name, split about a search match within it.</summary>
    /// <remarks>Split so the view can set the matched piece apart from the rest.</remarks>
    public string NameBefore { get; private set; }

    public string NameMatch { get; private set; }

    public string NameAfter { get; private set; }

    /// <summary>
    /// Whether this entry answers a query, found on the name or on the chord as the
    /// guide spells it, ignoring plus signs and spaces.
    /// </summary>
    public bool Matches(string query) =>
        query.Length == 0
        || Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || Squash(Keystroke).Contains(Squash(query), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits the name about the first match of the query, or leaves it whole when
    /// the query is empty or not found in the name.
    /// </summary>
    public void Highlight(string query)
    {
        // An empty query would match at 0 with zero length; forcing -1 keeps the name whole. The
        // culture-aware search must agree with Matches, or a row could match and show no
        // highlight.
        int matchLength = 0;
        int start = query.Length == 0 ? -1 : CultureInfo.CurrentCulture.CompareInfo.IndexOf(Name, query, CompareOptions.IgnoreCase, out matchLength);

        if (start < 0)
        {
            NameBefore = Name;
            NameMatch = NameAfter = string.Empty;
        }
        else
        {
            NameBefore = Name[..start];
            // Slicing by the match's own length, since a culture-aware match can differ in length
            // from the query it found.
            NameMatch = Name.Substring(start, matchLength);
            NameAfter = Name[(start + matchLength)..];
        }

        // All three are raised together, because the view draws the name from the three pieces as
        // one.
        Notify(nameof(NameBefore));
        Notify(nameof(NameMatch));
        Notify(nameof(NameAfter));
    }

    /// <summary>
    /// Removing plus signs and spaces lets "ctrl q", "Ctrl+Q" and "CtrlQ" all find "Ctrl + Q".
    /// </summary>
    private static string Squash(string text) =>
        text.Replace("+", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);

    protected override void Resolve()
    {
        Name = name(localiser);
        Keystroke = SalesText.Chord(localiser, chord);

        var parts = SalesText.ChordParts(localiser, chord);

        // The last part is the key and every earlier one a modifier; for a chord of "Ctrl", "Q"
        // that gives Ctrl as a modifier and Q as the key.
        Keys = [.. parts.Select((part, at) => new ShortcutGuideKeyCap(part, at == parts.Count - 1))];

        // A language change rebuilds the name, so any earlier split is dropped and the whole name
        // shows until Highlight is called again.
        NameBefore = Name;
        NameMatch = NameAfter = string.Empty;
    }
}

/// <summary>
/// One group of the shortcut guide — a heading and the commands under it.
/// </summary>
public sealed class ShortcutGuideGroupViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;

    /// <summary>
    /// The entries are kept as given and are not copied, so they should not change after the group
    /// is built.
    /// </summary>
    public ShortcutGuideGroupViewModel(ILocaliser localiser, SalesCommandGroup group, IReadOnlyList<ShortcutGuideEntryViewModel> entries)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(entries);

        this.localiser = localiser;
        Group = group;
        Entries = entries;
        Heading = string.Empty;
        Resolve();
    }

    /// <summary>
    /// Any group not named in Icon's switch falls back to the clock symbol.
    /// </summary>
    public SalesCommandGroup Group { get; }

    /// <summary>The group's heading — derived from <c>Group</c>.</summary>
    public string Heading { get; private set; }

    /// <summary>This group's rows.</summary>
    public IReadOnlyList<ShortcutGuideEntryViewModel> Entries { get; }

    /// <summary>
    /// The group's symbol — what the heading carries beside its name. One symbol per
    /// <see cref="SalesCommandGroup"/>, so the theme needs no converter of its own.
    /// </summary>
    public Symbol Icon => Group switch
    {
        SalesCommandGroup.Selling => Symbol.Add,
        SalesCommandGroup.Payment => Symbol.Money,
        SalesCommandGroup.Navigation => Symbol.Desktop,
        SalesCommandGroup.Anywhere => Symbol.Window,
        SalesCommandGroup.CashManagement => Symbol.LockClosed,
        _ => Symbol.Clock,
    };

    /// <summary>
    /// The heading is rebuilt from the group's key, so it is never kept in a stale language.
    /// </summary>
    protected override void Resolve()
    {
        Heading = localiser.Text(SalesText.KeyFor(Group));

        foreach (var entry in Entries)
        {
            // Each row is refreshed with its heading, so a language change reaches every entry
            // under the group.
            entry.Refresh();
        }
    }
}

/// <summary>
/// One chip of the guide's rail, as data the chip binds one to one: the label,
/// the count and the icon, and whether it is selected or dimmed.
/// </summary>
/// <param name="Count">How many rows the chip stands for.</param>
/// <param name="Group">The group this chip chooses, or <c>null</c> for a chip
/// that stands for no single group.</param>
/// <param name="IsChangedRow">Whether this chip is the settings-changed row, which
/// shows a dot in place of its icon.</param>
/// <param name="IsDim">Whether the chip is shown dimmed.</param>
/// <param name="IsSelected">Whether this is the selected chip.</param>
public sealed record ShortcutGuideRailItem(
    SalesCommandGroup? Group,
    string Name,
    int Count,
    Symbol Icon,
    bool IsSelected,
    bool IsDim,
    bool IsChangedRow = false)
{
    /// <summary>The chip without a <see cref="Group"/> that is not the
    /// settings-changed row.</summary>
    public bool IsAllRow => Group is null && !IsChangedRow;

    /// <summary>
    /// Whether the chip carries a dot in place of its icon — the settings-changed row.
    /// </summary>
    public bool ShowsDot => IsChangedRow;

    /// <summary>
    /// Whether the chip carries its icon — any chip but the settings-changed
    /// row's, which swaps it for a dot.
    /// </summary>
    public bool ShowsIcon => !IsChangedRow;
}

/// <summary>
/// One group's arrangement in the guide — a heading, a count and an icon over
/// the group's entries.
/// </summary>
/// <param name="Entries">The entries shown under the heading.</param>
/// <param name="ShowsHeading">Whether <see cref="Heading"/> and <see cref="Count"/>
/// are painted above the entries.</param>
public sealed record ShortcutGuideBlock(
    string Heading,
    int Count,
    Symbol Icon,
    bool ShowsHeading,
    IReadOnlyList<ShortcutGuideEntryViewModel> Entries);

/// <summary>
/// What the guide is shown for — its scope, and the commands it is narrowed to.
/// </summary>
/// <param name="Scope">Which keyboard the guide lists.</param>
/// <param name="Uses">The commands the guide is narrowed to, or <c>null</c> for none.</param>
public sealed record ShortcutGuideContext(
    ShortcutGuideScope Scope,
    IReadOnlyList<SalesCommand>? Uses = null)
{
    /// <summary>The counter's scope, with no commands to narrow to.</summary>
    public static ShortcutGuideContext Counter { get; } = new(ShortcutGuideScope.Counter);
}
