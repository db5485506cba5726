using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What the owner arranges on the cross-area dashboard, and, just as
/// load-bearing, what they remove. Tenets 1 and 2: a hidden widget costs
/// nothing, because a hidden widget is not queried at all rather than
/// queried and discarded. And the owner has to be able to <em>remove
/// figures from their own screen</em>; brand presentation does not
/// reopen that the way it reopened the document those same figures
/// print on (PR_F).
///
/// <para><b>Four widgets are required and cannot be hidden</b> - cash,
/// stock value, receivables, today's profit. Stock value is a liveness
/// signal but that does not make it optional: an owner who has turned
/// every widget off has not issued a working instruction, they have lost
/// their only aggregated view of the stock investment and would never
/// find it again. Today's sales and the trend are discretionary;
/// everything else turns off.</para>
///
/// <para><b>Closed over the widget enum, and forward-compatible with
/// it</b> - the same shape as the sales-filter and transfer-line payload
/// formats, and for the same reason (PR_E's self-review). Unknown tokens
/// are <em>skipped</em>, not treated as corruption, and the missing
/// widgets are appended. So a build that shipped without some of these
/// widgets reads the saved layout cleanly; one that gains a widget later
/// does not force anyone to re-arrange. Renaming a widget, which is the
/// one scenario forward-compat does not cover, stays out of scope with
/// the rename.</para>
///
/// <para><b>Value object</b> - same rule as money and quantity: the
/// failed state is unrepresentable.</para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class DashboardLayout
{
    /// <summary>
    /// The order the widgets ship in, which is the same default order
    /// the screen used before it became configurable: cash, stock value,
    /// receivables, then the rest. Keeping it means the change is
    /// invisible on upgrade, not a jumble of widgets in a new order.
    /// </summary>
    public static DashboardLayout Default => new(ShippedOrder, Array.Empty<DashboardWidget>());

    /// <summary>
    /// The widgets that cannot be hidden. Order within this list is
    /// irrelevant here; it is a membership set.
    /// </summary>
    public static readonly IReadOnlyList<DashboardWidget> CoreFour =
        [
            DashboardWidget.Cash,
            DashboardWidget.StockValue,
            DashboardWidget.Receivables,
            DashboardWidget.TodaysProfit
        ];

    /// <summary>
    /// Also the append order for any known widget a stored layout never mentions. Parse appends
    /// only members of this list, so a widget added to the enum must be added here as well or it
    /// never appears.
    /// </summary>
    private static readonly IReadOnlyList<DashboardWidget> ShippedOrder =
        [
            DashboardWidget.Cash,
            DashboardWidget.StockValue,
            DashboardWidget.Receivables,
            DashboardWidget.TodaysProfit,
            DashboardWidget.TodaysSales,
            DashboardWidget.SalesTrend,
            DashboardWidget.Shelves
        ];

    /// <summary>
    /// Holds every known widget exactly once, hidden or not; Parse and MergeFrom both append
    /// whatever is missing, so Move can treat an index into this list as a slot on screen.
    /// </summary>
    private readonly List<DashboardWidget> order;
    /// <summary>
    /// Never contains a core widget: every path that builds it removes CoreFour or refuses to add
    /// one.
    /// </summary>
    private readonly HashSet<DashboardWidget> hidden;

    private DashboardLayout(IEnumerable<DashboardWidget> order, IEnumerable<DashboardWidget> hidden)
    {
        // Copied so that later edits to the caller's sequence cannot reach this layout.
        this.order = order.ToList();
        this.hidden = new HashSet<DashboardWidget>(hidden);
    }

    /// <summary>Every known widget, in the owner's order, hidden or not.</summary>
    public IReadOnlyList<DashboardWidget> Order => order;

    /// <summary>The widgets the owner has hidden.</summary>
    public IReadOnlySet<DashboardWidget> Hidden => hidden;

    /// <summary>What the dashboard actually renders, in order.</summary>
    public IReadOnlyList<DashboardWidget> Visible =>
        [.. order.Where(widget => !hidden.Contains(widget))];

    /// <summary>
    /// Parses the stored layout. An absent or empty value is
    /// <see cref="Default"/>; tokens that name no known widget are skipped
    /// (the rename seam and build skew, both covered in the class summary);
    /// and every known widget the token list did not mention is appended,
    /// so a widget this build ships always appears somewhere.
    /// <para>Nothing here can return a layout that hides a core widget,
    /// whatever the stored value says: a dashboard that will not open
    /// because someone once hid cash is not a recoverable state.</para>
    /// </summary>
    public static DashboardLayout Parse(string? stored)
    {
        // Null, empty and whitespace-only values all fall back to the shipped layout with nothing
        // hidden.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return Default;
        }

        var parsed = new List<DashboardWidget>();
        var hiddenSeen = new HashSet<DashboardWidget>();

        // A value such as "Cash, -Shelves,,StockValue" gives three tokens: blank entries are
        // dropped and spaces around names are trimmed.
        foreach (var token in stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A leading minus marks the widget as hidden; the name that follows is parsed the same
            // way as a visible one.
            var hide = token.StartsWith('-');
            var name = hide ? token[1..] : token;

            // The match is case-sensitive. Enum.TryParse also accepts numeric strings such as
            // "42", so IsDefined is needed to reject a number that names no member. None is a
            // placeholder, never a tile.
            if (!Enum.TryParse(name, ignoreCase: false, out DashboardWidget widget)
                || widget == DashboardWidget.None
                || !Enum.IsDefined(widget))
            {
                continue;
            }

            // On a duplicate, the first occurrence wins for both position and hidden state, so
            // "Cash,-Cash" leaves Cash visible.
            if (parsed.Contains(widget))
            {
                continue;
            }

            parsed.Add(widget);
            if (hide)
            {
                hiddenSeen.Add(widget);
            }
        }

        // A value made only of unknown tokens gives the shipped layout rather than an empty order.
        if (parsed.Count == 0)
        {
            // Every token named nothing this build knows.
            return Default;
        }

        // Anything the stored layout never mentioned goes on the end, in
        // ship order: a widget added in a later build lands somewhere
        // sensible instead of nowhere.
        foreach (var widget in ShippedOrder.Where(w => !parsed.Contains(w)))
        {
            parsed.Add(widget);
        }

        // A stored "-Cash" is dropped at this step, so a core widget is never hidden whatever was
        // written.
        hiddenSeen.ExceptWith(CoreFour);

        return new DashboardLayout(parsed, hiddenSeen);
    }

    /// <summary>
    /// The stored form: the order, with a leading <c>-</c> on what is
    /// hidden. Round-trips through <see cref="Parse"/>.
    /// </summary>
    public string Serialise() =>
        string.Join(',', order.Select(widget => (hidden.Contains(widget) ? "-" : string.Empty) + widget.ToString()));

    /// <summary>
    /// What this layout becomes once the screen's own arrangement -
    /// which it only holds for the widgets it can actually draw - has
    /// been played back over it.
    /// <para>A plain replace would throw away the preference of every
    /// widget the screen does not arrange, and filtering it the other way
    /// would throw away every customisation that a different implementation
    /// of the dashboard has ever written. Both failures are states an
    /// owner arranged their own screen into, and a preference store that
    /// cannot hold what the owner did to it is not a preference store.</para>
    /// <para>Positions are what both sides actually mean, so this maps each
    /// arranged widget back onto the slot it occupies in this layout and
    /// keeps the rest where they were. Widgets named in
    /// <paramref name="arrangedOrder"/> that are not in
    /// <paramref name="arrangeable"/> are dropped rather than merged: a
    /// client that is too old to know what was moved does not get to move
    /// it.</para>
    /// <para>Visibility is merged the same way from the other end: a
    /// widget this screen has never drawn keeps whatever was stored for
    /// it, so a tile hidden from a client that does not know the tile
    /// exists is not revealed by the next save from a client that does.</para>
    /// </summary>
    public DashboardLayout MergeFrom(
        IReadOnlyList<DashboardWidget> arrangedOrder,
        IReadOnlySet<DashboardWidget> arrangedHidden,
        IReadOnlySet<DashboardWidget> arrangeable)
    {
        // Null is rejected, but empty sets are allowed: an empty arrangeable set leaves this
        // layout's order and hidden state as they are.
        ArgumentNullException.ThrowIfNull(arrangedOrder);
        ArgumentNullException.ThrowIfNull(arrangedHidden);
        ArgumentNullException.ThrowIfNull(arrangeable);

        var merged = new List<DashboardWidget>();
        var known = new HashSet<DashboardWidget>();
        var movedInOrder = new List<DashboardWidget>();
        foreach (var widget in arrangedOrder)
        {
            // known.Add is false for a repeat, so a widget listed twice by the screen takes only
            // its first position.
            if (arrangeable.Contains(widget) && known.Add(widget))
            {
                movedInOrder.Add(widget);
            }
        }

        // The screen's widgets fill, in the screen's order, the slots its widgets already hold
        // here. For example, order A,X,B,Y with arrangeable {A,B} and arrangement B,A gives
        // B,X,A,Y.
        var queue = new Queue<DashboardWidget>(movedInOrder);
        foreach (var widget in order)
        {
            if (known.Contains(widget))
            {
                // Every arranged widget lies in this order, so the queue never runs short while
                // filling; the check only guards the dequeue.
                if (queue.Count > 0)
                {
                    merged.Add(queue.Dequeue());
                }
            }
            else
            {
                merged.Add(widget);
            }
        }

        // Drains arranged widgets that held no slot in this order; the Contains check stops any
        // widget appearing twice.
        while (queue.Count > 0)
        {
            var widget = queue.Dequeue();
            if (!merged.Contains(widget))
            {
                merged.Add(widget);
            }
        }

        // Anything of this layout that is still missing keeps its place at
        // the end, in this layout's order, rather than being lost.
        foreach (var widget in order.Where(w => !merged.Contains(w)))
        {
            merged.Add(widget);
        }

        // Visibility, merged the same way the order is: a widget the
        // screen arranges is the screen's decision, and a widget it does
        // not arrange keeps its stored state rather than being revealed or
        // hidden by a client that never drew it.
        var mergedHidden = new HashSet<DashboardWidget>();
        // Only a widget the screen does not arrange keeps its stored hidden state; for an
        // arrangeable widget, arrangedHidden alone decides.
        foreach (var widget in hidden.Where(w => !arrangeable.Contains(w)))
        {
            mergedHidden.Add(widget);
        }

        // A hidden entry for a widget outside arrangeable is ignored, just as it is for the order.
        mergedHidden.UnionWith(arrangedHidden.Where(arrangeable.Contains));
        // Removed last, so neither the stored side nor the screen can hide a core widget.
        mergedHidden.ExceptWith(CoreFour);

        return new DashboardLayout(merged, mergedHidden);
    }

    /// <summary>Moves one widget one slot up or down. A no-op at the edge.</summary>
    public DashboardLayout Move(DashboardWidget widget, int delta)
    {
        var index = order.IndexOf(widget);
        var target = index + delta;

        // An unknown widget or a move past either end returns this same instance, so callers can
        // compare by reference to see that nothing moved.
        if (index < 0 || target < 0 || target >= order.Count)
        {
            return this;
        }

        var reordered = order.ToList();
        reordered.RemoveAt(index);
        // Insert runs after RemoveAt, so target is an index into the shortened list. For a delta
        // of ±1 that is the neighbour's slot: moving index 2 by -1 puts the widget at index 1.
        reordered.Insert(target, widget);

        return new DashboardLayout(reordered, hidden);
    }

    /// <summary>
    /// Shows or hides a widget. <b>Refuses to hide a core widget and hands
    /// back the unchanged layout</b> - the application enforces the rule
    /// rather than letting the screen be trusted not to offer it.
    /// </summary>
    public DashboardLayout SetVisible(DashboardWidget widget, bool visible)
    {
        // Showing a core widget is allowed and changes nothing, since it can never be in the
        // hidden set.
        if (!visible && CoreFour.Contains(widget))
        {
            return this;
        }

        var revised = new HashSet<DashboardWidget>(hidden);
        if (visible)
        {
            revised.Remove(widget);
        }
        else
        {
            revised.Add(widget);
        }

        return new DashboardLayout(order, revised);
    }

    /// <summary>The settings id a per-user layout is stored under.</summary>
    public static string SettingId => "dashboard.layout";
}

/// <summary>
/// A save's outcome <em>and</em> the layout the caller should treat as
/// real from now on: the merged layout when it was saved, the stored one
/// otherwise, so the screen never paints a shape that is not the stored
/// one and the next save does not compute its merge over a false picture.
/// </summary>
public readonly record struct DashboardLayoutSave(DashboardLayoutSaveVerdict Verdict, DashboardLayout Layout);
