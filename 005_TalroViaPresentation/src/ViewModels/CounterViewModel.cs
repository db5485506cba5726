using Avalonia.Media;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The listener sets Handled and Work on this same object, so the raiser reads them back after the
/// event returns; the args must not be shared across two raises.
/// </summary>
public sealed class SalesCommandRequestedEventArgs : EventArgs
{
    /// <summary>Asks a listener to take on <paramref name="command"/>, with the payment method it names, if any.</summary>
    public SalesCommandRequestedEventArgs(SalesCommand command, Guid paymentMethodUid = default)
    {
        Command = command;
        PaymentMethodUid = paymentMethodUid;
    }

    /// <summary>
    /// The command the listener is asked to take on; it is fixed at construction and cannot change
    /// while listeners answer.
    /// </summary>
    public SalesCommand Command { get; }

    /// <summary>
    /// The payment method's uid travels alongside the command so a listener can act on it without
    /// looking it up again.
    /// </summary>
    public Guid PaymentMethodUid { get; }

    /// <summary>
    /// The listener's answer. A listener that takes the command sets this true and hands back
    /// the <see cref="Work"/> task it awaits. A listener that leaves it false asks the room to
    /// handle the command itself.
    /// </summary>
    public bool Handled { get; set; }

    /// <summary>
    /// The work the listener agreed to carry out. Only read when <see cref="Handled"/> is true.
    /// </summary>
    public Task? Work { get; set; }
}

/// <summary>The room's facts about one held basket, shaped for the camp card that shows it.</summary>
/// <param name="Uid"><c>BasketEntity.Uid</c>, the basket's own name: the camp card forwards it to the resume and the discard tap.</param>
/// <param name="Reference">The chip's CHIP number, e.g. <c>CHIP #0004</c>: a daily ordinal, faceless for an unnamed basket.</param>
/// <param name="Name">What a stepped-out basket is called; a faceless one answers with <c>Reference</c>.</param>
/// <param name="CustomerName">The customer on it, read through <c>CustomerResolution</c>; empty for none at all, an admitted-but-unnamed customer otherwise.</param>
/// <param name="Time">When it was held, shown as the hour and minute it was set down.</param>
/// <param name="Items">What it holds, e.g. <c>3 ITEMS</c>, and the name of a stashed one.</param>
/// <param name="IsClaimed">Whether the cashier is resuming it right now: the card says so and taps nothing.</param>
/// <param name="ClaimedLabel"><c>SET ON THE COUNTER</c>, a field so the codebehind never hard-codes a language.</param>
/// <param name="DiscardOneLabel"><c>ONE OF THESE</c> for a line from a basket, <c>ONE MORE</c> to add to the open basket from a stash.</param>
public readonly record struct HeldBasketViewModel(
    Guid Uid,
    string Reference,
    string Name,
    string CustomerName,
    string Time,
    string Items,
    bool IsClaimed,
    string ClaimedLabel,
    string DiscardOneLabel);

/// <summary>
/// One customer on the counter, shaped for Brarivan's Regulars adoption card. A value-typed
/// record struct exactly like HeldBasketViewModel before it: named fields at the call site,
/// rewritten whole when the facts behind it change.
/// </summary>
/// <remarks>
/// The badge is the MAIN GROUP's colour and name, never the rule's, and never the badge
/// member's own: a person in a family takes the family's hue, and Brarivan's group colours are
/// the customer's MainGroup alone. It is already RESOLVED across the whole family tree (the
/// presentation mapper walks the parent chain), so the room paints exactly what the rule said
/// and keeps no family logic of its own.
///
/// The balance strip answers the one question the room is opened to answer: what is on this
/// person's account right now. It is computed from the customer's ledger net balance, never
/// the credit LIMIT.
/// </remarks>
/// <param name="Uid"><c>CustomerAggregate.Uid</c>, the camp action's target; also what the grid's keep-if-unchanged patch keys on.</param>
/// <param name="Name">The customer's name, read through <c>CustomerResolution</c>.</param>
/// <param name="Phone">Their digit-grouped number from <c>ContactDisplay</c>; empty for none.</param>
/// <param name="Note">The directory note, a registration tag or a one-liner to recognise them by.</param>
/// <param name="IsCreditBlocked">The admission rule outranked this person: they are here to pay cash, and the tile says so.</param>
/// <param name="GroupName">Their MAIN GROUP's name; empty for a customer with no main group, in which case the badge is not shown at all.</param>
/// <param name="GroupColour">The same group's colour as a <c>#rrggbb</c> reference, e.g. <c>#2D6CDF</c>; empty exactly when <c>GroupName</c> is. Never the badge MEMBER's own colour, which a family member overrides.</param>
/// <param name="BalanceText">The resolved balance, e.g. <c>BALANCE OWED OMR 12.500</c>; empty for an even account.</param>
/// <param name="BalanceKind">Whether <c>BalanceText</c> is what they owe or a prepayment in hand, or showing no balance at all. The strip's tint, its plate's tint, and its text all follow the same switch.</param>
public readonly record struct CounterCustomerViewModel(
    Guid Uid,
    string Name,
    string Phone,
    string Note,
    bool IsCreditBlocked,
    string GroupName = "",
    string GroupColour = "",
    string BalanceText = "",
    CounterBalanceKind BalanceKind = CounterBalanceKind.None)
{
    /// <summary>Whether they are on a main group at all, which is what decides whether the badge shows.</summary>
    public bool HasGroup => GroupName.Length > 0;

    /// <summary>Whether they carry a balance worth stating: false is an even account, and an even account says nothing.</summary>
    public bool HasBalance => BalanceKind is not CounterBalanceKind.None;

    /// <summary>Whether the balance is what they OWE: false when they are paid up OR when there is no balance at all.</summary>
    public bool IsOwed => BalanceKind is CounterBalanceKind.Owed;

    /// <summary>Whether the balance is a PREPAYMENT sitting in their favour.</summary>
    public bool IsCredit => BalanceKind is CounterBalanceKind.Credit;

    /// <summary>
    /// Whether their group's colour parses: the colour reaching this record is a
    /// <c>#rrggbb</c> REFERENCE. Both the badge's plate and the customer pill's wash
    /// need the same figure in two forms, so it is computed here rather than twice in XAML.
    /// A short or malformed value falls back to the reference grey rather than to the app's
    /// own accent: a SALE's accent means YOU, and some OTHER group's colour must never borrow it.
    /// </summary>
    public bool HasGroupColour => TryColour(GroupColour, out _);

    /// <summary>The group colour as a solid ink: the badge plate's own face.</summary>
    public IBrush GroupBrush => TryColour(GroupColour, out var colour) ? new SolidColorBrush(colour) : Brushes.Gray;

    /// <summary>
    /// The same colour as a 15 % ink: the picked pill's whole-pill wash at rest. The
    /// translucency keeps the hue clearly legible over the card's ground, while the border
    /// carries the colour at full strength.
    /// </summary>
    public IBrush GroupTintBrush => TryColour(GroupColour, out var colour) ? new SolidColorBrush(Color.FromArgb(38, colour.R, colour.G, colour.B)) : Brushes.Transparent;

    /// <summary>
    /// The colour reaches this record as a #rrggbb reference, so anything not exactly seven
    /// characters is refused before parsing; a three-digit or alpha-bearing form never reaches
    /// Color.TryParse, and every such value takes the fallback brushes instead.
    /// </summary>
    private static bool TryColour(string hex, out Color colour)
    {
        // The out value must be assigned on every path, including the early length refusal, where
        // the short-circuit skips TryParse entirely.
        colour = default;
        // For example "#2D6CDF" passes both tests, while "2D6CDF" fails on length alone and
        // "#ZZZZZZ" fails in the parse.
        return hex.Length == 7 && Color.TryParse(hex, out colour);
    }

    /// <summary>
    /// The person's two initials, or a shape for a name that yields none.
    /// </summary>
    public string Initials => TextInitials.From(Name);
}

/// <summary>
/// Which of a balance's two meanings a tile or pill is carrying: something the room's text and
/// its two tints (the badge's plate and the whole pill's wash) must all agree on together.
/// </summary>
public enum CounterBalanceKind
{
    /// <summary>No balance at all: an even account, which says nothing rather than "balance none".</summary>
    None,

    /// <summary>The customer owes this much.</summary>
    Owed,

    /// <summary>The customer holds a prepayment in their favour.</summary>
    Credit,
}

/// <summary>
/// One run of text, marked or not.
/// </summary>
public readonly record struct TextSegment(string Text, bool IsMarked);

/// <summary>
/// One option of a line, drawn as a chip from its marked and unmarked text segments.
/// </summary>
public sealed record OptionChip(IReadOnlyList<TextSegment> Segments);

/// <summary>
/// Which branches of the tree the cashier has opened, closed, or widened. A family is closed
/// by default; tapping a COLLAPSED name opens it (Opened), tapping an expanded one closes it
/// again (Closed), and a tap on any OTHER row widens the screen (Widened) so whatever it found
/// stays put.
/// </summary>
public sealed class FamilyState
{
    /// <summary>A separate copy of this state, with its own sets.</summary>
    public FamilyState Copy()
    {
        // Copy unions into fresh sets rather than sharing the instances, so clearing or editing
        // the copy leaves this state untouched, and the reverse holds too.
        var copy = new FamilyState();
        copy.Opened.UnionWith(Opened);
        copy.Closed.UnionWith(Closed);
        copy.Widened.UnionWith(Widened);
        return copy;
    }

    /// <summary>
    /// The three sets are exposed read-only as properties but stay mutable themselves; callers add
    /// and remove ids directly, and only the set instances are fixed for the object's life.
    /// </summary>
    public HashSet<Guid> Opened { get; } = [];
    public HashSet<Guid> Closed { get; } = [];
    public HashSet<Guid> Widened { get; } = [];

    /// <summary>
    /// Clear empties the sets in place, so anyone holding a reference to one of them sees it
    /// emptied as well, unlike Copy which hands out separate instances.
    /// </summary>
    public void Clear()
    {
        Opened.Clear();
        Closed.Clear();
        Widened.Clear();
    }
}

/// <summary>
/// One row the counter room will show, decided before it is made, so that
/// <c>CounterMenuView.PatchRows</c> can keep every row that is UNCHANGED instead of rebuilding
/// the grid from scratch.
/// </summary>
public sealed record PlannedRow(
    SearchRowKind Kind,
    ProductHit Hit,
    FamilySummary? Family = null,
    ProductHighlight? Highlight = null,
    int Matched = 0,
    int OptionCount = 0,
    bool IsExpanded = false,
    bool IsPartial = false,
    string DividerText = "",
    bool IsMatched = false);
