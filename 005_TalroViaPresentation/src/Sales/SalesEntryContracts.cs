using FluentIcons.Common;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// How quickly the shell reacts to what the cashier types.
/// </summary>
/// <remarks>
/// A physical scanner is a keyboard wedge: thirteen digits arrive in well under a hundred
/// milliseconds and end in Enter. A human types the same thirteen digits across three seconds and
/// then waits. The two cost different things to get wrong — firing a half-typed search makes four
/// empty rows dance, while holding a scan back makes the cashier wait on a tool whose whole point
/// is that it does not — so each costs its own delay instead of sharing one that neither wants.
/// </remarks>
/// <param name="SearchDebounceMs">
/// How long typing has to stop before a <b>text</b> query is fully validated and searched. A
/// barcode is full-format-validated as it arrives and matches after <see cref="ScanSettleMs"/>
/// instead — its code has a length and a checksum, so there is nothing left for more keystrokes
/// to change.
/// </param>
/// <param name="ScanKeystrokeGapMs">
/// The longest pause that still counts a burst as a scanner. Only meaningful when a terminal
/// character (Enter or Tab) is seen, so a slow typist is never mistaken for a fast one.
/// </param>
/// <param name="StepTransitionSuppressionMs">
/// How long a step has after entry before its own scan and search wiring is live.
/// </param>
public readonly record struct SalesEntryTiming(
    long SearchDebounceMs, long ScanKeystrokeGapMs, long StepTransitionSuppressionMs)
{
    /// <summary>
    /// How long a search may run before it counts as slow.
    /// </summary>
    public const long SlowSearchNoticeMs = 400;

    /// <summary>
    /// The shipped timings.
    /// </summary>
    /// <remarks>
    /// 100 ms after the last keystroke is comfortably past a measured ~30 ms inter-key gap for a
    /// scanner keyboard wedge, so the threshold stays outside the human range without being
    /// aggressive about it.
    /// </remarks>
    public static SalesEntryTiming Shipped { get; } = new(SearchDebounceMs: 100, ScanKeystrokeGapMs: 30, StepTransitionSuppressionMs: 250);

    /// <summary>
    /// How long after the <b>last</b> keystroke of a scanner burst the scan processes.
    /// </summary>
    /// <remarks>
    /// A scan completes on its terminal character, but a wedge delivers that character after the
    /// burst's gap rather than with it, so the processor waits out one further gap — enough for the
    /// full twenty-digit form to have arrived before validation decides what it is.
    /// </remarks>
    public long ScanSettleMs => Math.Max(20, ScanKeystrokeGapMs * 2);

    /// <summary>
    /// How long a step stays inert after entry, clamped so a bad value can only ever be slow.
    /// </summary>
    public long StepSuppressionMs => Math.Clamp(StepTransitionSuppressionMs, 0, 500);
}

/// <summary>
/// Converts an Avalonia key press into the platform-free chord the shortcut resolver speaks.
/// </summary>
/// <remarks>
/// The conversion is the only Avalonia-shaped piece on the entry-shell path. Everything it returns
/// is resolvable, deconflictable and unit-testable without a display.
/// </remarks>
public static class SalesKeyMap
{
    /// <summary>Builds the chord for a key that is already known to be a command.</summary>
    public static ShortcutChord Chord(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers)
        => new(Translate(key), Translate(modifiers));

    /// <summary>
    /// Whether a press is worth resolving as a shortcut command at all.
    /// </summary>
    /// <remarks>
    /// A modified press always is — Ctrl/Alt chords are never text. A bare press only is when it is
    /// a function key: it must never swallow the "2" a cashier types into a reference number.
    /// </remarks>
    public static bool IsCommandChord(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers)
        => modifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) || modifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt) || key >= Avalonia.Input.Key.F1 && key <= Avalonia.Input.Key.F24;

    /// <summary>
    /// Whether a press belongs to a text-entry control and must reach it untouched.
    /// </summary>
    /// <remarks>
    /// Suppressing a command for a focused control is the routed event's job; this is the second
    /// line under it, so a refactor that loses a handler's <c>e.Handled</c> still cannot put every
    /// wedge digit through the Home menu.
    /// </remarks>
    /// <param name="isEditing">Whether a text- or number-entry control in the focus scope holds focus.</param>
    public static bool BelongsToTextEntry(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers, bool isEditing)
        => !modifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) && !modifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt) && isEditing && (IsPrintable(key) || IsCaretMovementOrEditing(key));

    /// <summary>
    /// Whether a key produces a character an editable receives as text input.
    /// </summary>
    /// <remarks>
    /// Kept key-based because a <see cref="Avalonia.Input.KeyEventArgs"/> has a layout-blind
    /// <c>KeyDeviceType</c> and no reliable character, and any conversion there would mutate it.
    /// </remarks>
    internal static bool IsPrintable(Avalonia.Input.Key key) => key >= Avalonia.Input.Key.A && key <= Avalonia.Input.Key.Z || key >= Avalonia.Input.Key.D0 && key <= Avalonia.Input.Key.D9 || key >= Avalonia.Input.Key.NumPad0 && key <= Avalonia.Input.Key.NumPad9
        || key >= Avalonia.Input.Key.Multiply && key <= Avalonia.Input.Key.Divide || key >= Avalonia.Input.Key.Oem1 && key <= Avalonia.Input.Key.Oem3 || key >= Avalonia.Input.Key.Oem4 && key <= Avalonia.Input.Key.Oem102 || key is Avalonia.Input.Key.Space;

    /// <summary>
    /// Caret movement and line editing — things only a focused editable understands.
    /// </summary>
    private static bool IsCaretMovementOrEditing(Avalonia.Input.Key key) => key is Avalonia.Input.Key.Back or Avalonia.Input.Key.PageUp or Avalonia.Input.Key.PageDown or Avalonia.Input.Key.End or Avalonia.Input.Key.Home or Avalonia.Input.Key.Left or Avalonia.Input.Key.Right;

    /// <summary>
    /// Only the letters, function keys and symbols the resolver can bind are mapped here. Any other
    /// key, including B, G, J, U and W, most digits and the navigation keys other than Up, Down and
    /// End, becomes ShortcutKey.None. A chord on one of those keys therefore never resolves to a
    /// command. Adding a binding means adding its key to this switch as well as to the resolver.
    /// </summary>
    private static ShortcutKey Translate(Avalonia.Input.Key key) => key switch
    {
        Avalonia.Input.Key.A => ShortcutKey.A,
        Avalonia.Input.Key.C => ShortcutKey.C,
        Avalonia.Input.Key.D => ShortcutKey.D,
        Avalonia.Input.Key.E => ShortcutKey.E,
        Avalonia.Input.Key.F => ShortcutKey.F,
        Avalonia.Input.Key.H => ShortcutKey.H,
        Avalonia.Input.Key.I => ShortcutKey.I,
        Avalonia.Input.Key.K => ShortcutKey.K,
        Avalonia.Input.Key.L => ShortcutKey.L,
        Avalonia.Input.Key.M => ShortcutKey.M,
        Avalonia.Input.Key.N => ShortcutKey.N,
        Avalonia.Input.Key.O => ShortcutKey.O,
        Avalonia.Input.Key.P => ShortcutKey.P,
        Avalonia.Input.Key.Q => ShortcutKey.Q,
        Avalonia.Input.Key.R => ShortcutKey.R,
        Avalonia.Input.Key.S => ShortcutKey.S,
        Avalonia.Input.Key.T => ShortcutKey.T,
        Avalonia.Input.Key.V => ShortcutKey.V,
        Avalonia.Input.Key.X => ShortcutKey.X,
        Avalonia.Input.Key.Y => ShortcutKey.Y,
        Avalonia.Input.Key.Z => ShortcutKey.Z,
        Avalonia.Input.Key.F1 => ShortcutKey.F1,
        Avalonia.Input.Key.F2 => ShortcutKey.F2,
        Avalonia.Input.Key.F3 => ShortcutKey.F3,
        Avalonia.Input.Key.F4 => ShortcutKey.F4,
        Avalonia.Input.Key.F5 => ShortcutKey.F5,
        Avalonia.Input.Key.F6 => ShortcutKey.F6,
        Avalonia.Input.Key.F7 => ShortcutKey.F7,
        Avalonia.Input.Key.F8 => ShortcutKey.F8,
        Avalonia.Input.Key.F9 => ShortcutKey.F9,
        Avalonia.Input.Key.F10 => ShortcutKey.F10,
        Avalonia.Input.Key.F11 => ShortcutKey.F11,
        Avalonia.Input.Key.F12 => ShortcutKey.F12,
        Avalonia.Input.Key.Delete => ShortcutKey.Delete,
        Avalonia.Input.Key.Up => ShortcutKey.Up,
        Avalonia.Input.Key.Down => ShortcutKey.Down,
        Avalonia.Input.Key.Enter => ShortcutKey.Enter,
        Avalonia.Input.Key.Escape => ShortcutKey.Escape,
        Avalonia.Input.Key.End => ShortcutKey.End,
        Avalonia.Input.Key.Add or Avalonia.Input.Key.OemPlus => ShortcutKey.Plus,
        Avalonia.Input.Key.Subtract or Avalonia.Input.Key.OemMinus => ShortcutKey.Minus,
        Avalonia.Input.Key.Divide or Avalonia.Input.Key.OemQuestion => ShortcutKey.Slash,
        Avalonia.Input.Key.D0 or Avalonia.Input.Key.NumPad0 => ShortcutKey.Zero,
        _ => ShortcutKey.None,
    };

    /// <summary>
    /// Meta and any modifier other than Control, Shift and Alt are dropped. Ctrl+Meta+S yields the
    /// same chord as Ctrl+S, and a bare Meta press yields None.
    /// </summary>
    private static ShortcutModifiers Translate(Avalonia.Input.KeyModifiers modifiers)
    {
        // Start from None and set one flag per held modifier, so that Ctrl+Shift arrives as
        // Control | Shift rather than as whichever flag happens to be checked first.
        var shortcutModifiers = ShortcutModifiers.None;
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
        {
            shortcutModifiers |= ShortcutModifiers.Control;
        }
        // Shift is carried into the chord even though IsCommandChord never treats Shift alone as
        // making a command. Ctrl+Shift+S and Ctrl+S therefore stay distinct chords.
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift))
        {
            shortcutModifiers |= ShortcutModifiers.Shift;
        }
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt))
        {
            shortcutModifiers |= ShortcutModifiers.Alt;
        }
        return shortcutModifiers;
    }
}

/// <summary>
/// Where each sales entry lands, when its requested step's container is not built yet.
/// </summary>
public static class SalesEntryRouter
{
    /// <summary>
    /// Resolves an entry to the destination that may stand in for it.
    /// </summary>
    /// <remarks>
    /// The role filter decides <em>whether</em> a step may stand first; this decides <em>what</em> stands
    /// when it may not. A returned destination is always one the role also passed that filter
    /// for, because <see cref="NavigationGenerator.LandingScreen"/> chooses from the same filter.
    /// </remarks>
    public static NavigationDestination Destination(SalesEntry entry, TalroVia.Application.Security.IPermissionSet permissions)
    {
        // The permissions argument is checked before the switch. A null permission set fails even
        // for an open entry, which never consults it, so a missing argument cannot go unnoticed
        // until a Stock entry arrives.
        ArgumentNullException.ThrowIfNull(permissions);
        // An open entry lands on Sales and one that needs the register opened first lands on cash
        // management. Only an entry refused by permission defers to the landing screen. Any other
        // entry value throws rather than falling back to a default destination.
        return entry switch
        {
            SalesEntry.OpenSales => NavigationDestination.Sales,
            SalesEntry.OpenRegisterFirst => NavigationDestination.CashManagement,
            SalesEntry.ElsewhereByPermission => NavigationGenerator.LandingScreen(permissions),
            _ => throw new ArgumentOutOfRangeException(nameof(entry), entry, "Every entry decision must land somewhere; POS-004's fallback is total."),
        };
    }
}

/// <summary>
/// A row of the *More* container: the command it runs and the glyph it carries.
/// </summary>
public readonly record struct MoreActionEntry(SalesCommand Command, Symbol Icon);

/// <summary>
/// The *More* container's contents and the glyph attached to each.
/// </summary>
public static class SalesMoreActions
{
    /// <summary>
    /// Which destination a *More*-container command opens, or <c>null</c> for anything that is not
    /// one of them.
    /// </summary>
    public static NavigationDestination? DestinationOf(SalesCommand command)
        => command switch
        {
            SalesCommand.OpenDashboard => NavigationDestination.ReportsDashboard,
            SalesCommand.OpenReports => NavigationDestination.ReportsSales,
            SalesCommand.OpenInventory => NavigationDestination.Inventory,
            SalesCommand.OpenCustomers => NavigationDestination.Customers,
            SalesCommand.OpenSuppliers => NavigationDestination.Suppliers,
            SalesCommand.OpenAccounting => NavigationDestination.Money,
            SalesCommand.OpenSettings => NavigationDestination.Settings,
            _ => null,
        };

    /// <summary>
    /// The container's rows, in display order.
    /// </summary>
    /// <remarks>
    /// Every row is paired with an action glyph; rows without one read as a column
    /// of near-identical lines.
    /// </remarks>
    public static IReadOnlyList<MoreActionEntry> Order { get; } =
    [
        new(SalesCommand.ShortcutGuide,      Symbol.Keyboard),
        new(SalesCommand.HoldSale,           Symbol.Save),
        new(SalesCommand.ResumeHeldSale,       Symbol.Save),
        new(SalesCommand.ClearSale,          Symbol.Delete),
        new(SalesCommand.OpenPayment,        Symbol.Payment),
        new(SalesCommand.CloseDay,           Symbol.Clock),
        new(SalesCommand.OpenCashDrawer,     Symbol.Wallet),
        new(SalesCommand.FindProduct,        Symbol.Search),
        new(SalesCommand.OpenCustomers,      Symbol.People),
        new(SalesCommand.OpenInventory,      Symbol.Box),
        new(SalesCommand.OpenReports,        Symbol.Document),
        new(SalesCommand.OpenDashboard,      Symbol.Poll),
        new(SalesCommand.OpenSuppliers,      Symbol.VehicleTruck),
        new(SalesCommand.OpenAccounting,        Symbol.Money),
        new(SalesCommand.OpenSettings,       Symbol.Settings),
        new(SalesCommand.ApplyDiscount,      Symbol.Tag),
        new(SalesCommand.ChangeQuantity,     Symbol.NumberSymbol),
    ];
}
