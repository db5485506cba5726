using System.Text;
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Sales;

/// <summary>The resource keys for the sales surface's command and undo names.</summary>
/// <remarks>
/// Kept as a static mapping over the enums rather than baked into the catalogs so the
/// key and the command cannot drift apart: <c>SalesShortcutProfile.Bindings</c> carries
/// the enum, and this and each culture's catalog all read the same tested members.
///
/// A command in <c>SalesCommand</c> or an action in <c>SalesUndoAction</c> without a
/// visible name throws rather than putting a resource marker at the operator's feet.
/// </remarks>
public static class SalesText
{
    /// <summary>The shortcut-profile name key for a command.</summary>
    public static ResourceKey KeyFor(SalesCommand command) => command switch
    {
        SalesCommand.NewSale => StringKeys.SalesCommandNewSale,
        SalesCommand.HoldSale => StringKeys.SalesCommandHoldSale,
        SalesCommand.ResumeHeldSale => StringKeys.SalesCommandResumeHeldSale,
        SalesCommand.SelectCustomer => StringKeys.SalesCommandSelectCustomer,
        SalesCommand.ChooseSalesperson => StringKeys.SalesCommandChooseSalesperson,
        SalesCommand.OtherItem => StringKeys.SalesCommandOtherItem,
        SalesCommand.FindProduct => FindProductStringKeys.Command,
        SalesCommand.FindProductAddAndKeep => FindProductStringKeys.CommandAddKeep,
        SalesCommand.ProductSearch => StringKeys.SalesCommandProductSearch,
        SalesCommand.SwitchSearchMode => ProductSearchStringKeys.CommandSwitchMode,
        SalesCommand.ChangeQuantity => StringKeys.SalesCommandChangeQuantity,
        SalesCommand.ChangePrice => StringKeys.SalesCommandChangePrice,
        SalesCommand.ClearSale => StringKeys.SalesCommandClearSale,
        SalesCommand.DeleteSelectedLine => StringKeys.SalesCommandDeleteSelectedLine,
        SalesCommand.ApplyDiscount => StringKeys.SalesCommandApplyDiscount,
        SalesCommand.ApplyInvoiceDiscount => StringKeys.SalesCommandApplyInvoiceDiscount,
        SalesCommand.NextCartLine => StringKeys.SalesCommandNextCartLine,
        SalesCommand.PreviousCartLine => StringKeys.SalesCommandPreviousCartLine,
        SalesCommand.IncreaseQuantity => StringKeys.SalesCommandIncreaseQuantity,
        SalesCommand.DecreaseQuantity => StringKeys.SalesCommandDecreaseQuantity,
        SalesCommand.UndoLastAction => StringKeys.SalesCommandUndoLastAction,
        SalesCommand.StartReturn => StringKeys.SalesCommandStartReturn,
        SalesCommand.ReturnWithoutReceipt => NoReceiptStringKeys.CommandName,
        SalesCommand.OpenPayment => StringKeys.SalesCommandOpenPayment,
        SalesCommand.ReprintLastReceipt => StringKeys.SalesCommandReprintLastReceipt,
        SalesCommand.PrintUnpaidBill => StringKeys.SalesCommandPrintUnpaidBill,
        SalesCommand.SendUnpaidBillJpg => StringKeys.SalesCommandSendUnpaidBillJpg,
        SalesCommand.OpenCashDrawer => StringKeys.SalesCommandOpenCashDrawer,
        SalesCommand.OpenCashManagement => StringKeys.SalesCommandOpenCashManagement,
        SalesCommand.OpenDashboard => StringKeys.SalesCommandOpenDashboard,
        SalesCommand.OpenReports => StringKeys.SalesCommandOpenReports,
        SalesCommand.OpenInventory => StringKeys.SalesCommandOpenInventory,
        SalesCommand.OpenCustomers => StringKeys.SalesCommandOpenCustomers,
        SalesCommand.OpenSuppliers => StringKeys.SalesCommandOpenSuppliers,
        SalesCommand.OpenAccounting => StringKeys.SalesCommandOpenAccounting,
        SalesCommand.OpenSettings => StringKeys.SalesCommandOpenSettings,
        SalesCommand.GlobalSearch => StringKeys.SalesCommandGlobalSearch,
        SalesCommand.ShortcutGuide => StringKeys.SalesCommandShortcutGuide,
        SalesCommand.LockOrSwitchUser => StringKeys.SalesCommandLockOrSwitchUser,
        SalesCommand.ToggleNavigation => StringKeys.SalesCommandToggleNavigation,
        SalesCommand.FireToKitchen => StringKeys.SalesCommandFireToKitchen,
        SalesCommand.MoreActions => MoreActionsStringKeys.Command,
        SalesCommand.PageFind => KeyboardStringKeys.CommandPageFind,
        SalesCommand.PageNew => KeyboardStringKeys.CommandPageNew,
        SalesCommand.PageSave => KeyboardStringKeys.CommandPageSave,
        SalesCommand.PageSaveAndAdd => KeyboardStringKeys.CommandPageSaveAndAdd,
        SalesCommand.PagePrint => KeyboardStringKeys.CommandPagePrint,
        SalesCommand.PageRefresh => KeyboardStringKeys.CommandPageRefresh,
        SalesCommand.LockTerminal => KeyboardStringKeys.CommandLockTerminal,
        SalesCommand.ToggleFullScreen => KeyboardStringKeys.CommandToggleFullScreen,
        SalesCommand.ZoomIn => KeyboardStringKeys.CommandZoomIn,
        SalesCommand.ZoomOut => KeyboardStringKeys.CommandZoomOut,
        SalesCommand.ZoomReset => KeyboardStringKeys.CommandZoomReset,
        SalesCommand.CountToggleMode => KeyboardStringKeys.CommandCountToggleMode,
        SalesCommand.CountRecount => KeyboardStringKeys.CommandCountRecount,
        SalesCommand.AttendanceMarkEveryone => KeyboardStringKeys.CommandAttendanceMarkEveryone,
        SalesCommand.ReceiveScan => KeyboardStringKeys.CommandReceiveScan,
        SalesCommand.SetupSearch => KeyboardStringKeys.CommandSetupSearch,
        SalesCommand.DashboardArrange => KeyboardStringKeys.CommandDashboardArrange,
        SalesCommand.SignInSwitchUser => KeyboardStringKeys.CommandSignInSwitchUser,
        SalesCommand.LabelsTestPrint => KeyboardStringKeys.CommandLabelsTestPrint,
        SalesCommand.LabelsClearList => KeyboardStringKeys.CommandLabelsClearList,
        SalesCommand.LabelsDuplicate => KeyboardStringKeys.CommandLabelsDuplicate,
        SalesCommand.LabelsRename => KeyboardStringKeys.CommandLabelsRename,
        SalesCommand.VariantsFillDown => KeyboardStringKeys.CommandVariantsFillDown,
        SalesCommand.DeviceCheck => KeyboardStringKeys.CommandDeviceCheck,
        SalesCommand.BulkEditMenus => KeyboardStringKeys.CommandBulkEditMenus,
        SalesCommand.BulkEditFillDown => KeyboardStringKeys.CommandBulkEditFillDown,
        SalesCommand.BulkEditCopy => KeyboardStringKeys.CommandBulkEditCopy,
        SalesCommand.BulkEditPaste => KeyboardStringKeys.CommandBulkEditPaste,
        SalesCommand.BulkEditUndo => KeyboardStringKeys.CommandBulkEditUndo,
        SalesCommand.BulkEditRedo => KeyboardStringKeys.CommandBulkEditRedo,
        SalesCommand.BulkEditChangeSelected => KeyboardStringKeys.CommandBulkEditChangeSelected,
        SalesCommand.BulkEditNextRefusal => KeyboardStringKeys.CommandBulkEditNextRefusal,
        SalesCommand.LibraryScan => KeyboardStringKeys.CommandLibraryScan,
        SalesCommand.BulkCreateOptions => KeyboardStringKeys.CommandBulkCreateOptions,
        _ => throw new ArgumentOutOfRangeException(
            nameof(command),
            command,
            "Every command in the shortcut profile needs a name for POS-363's guide. " +
            "A command with none would render a resource marker beside its keystroke.")
    };

    /// <summary>The name in the activity log of an undone cart change.</summary>
    public static ResourceKey KeyFor(SalesUndoAction action) => action switch
    {
        SalesUndoAction.AddLine => StringKeys.SalesUndoAddLine,
        SalesUndoAction.RemoveLine => StringKeys.SalesUndoRemoveLine,
        SalesUndoAction.ChangeQuantity => StringKeys.SalesUndoChangeQuantity,
        SalesUndoAction.ChangePrice => StringKeys.SalesUndoChangePrice,
        SalesUndoAction.ApplyDiscount => StringKeys.SalesUndoApplyDiscount,
        SalesUndoAction.ApplyInvoiceDiscount => StringKeys.SalesUndoApplyInvoiceDiscount,
        SalesUndoAction.ChangeCustomer => StringKeys.SalesUndoChangeCustomer,
        SalesUndoAction.AddNote => StringKeys.SalesUndoAddNote,
        SalesUndoAction.ChangeSaleType => StringKeys.SalesUndoChangeSaleType,
        SalesUndoAction.ClearCart => StringKeys.SalesUndoClearCart,
        _ => throw new ArgumentOutOfRangeException(
            nameof(action),
            action,
            "POS-389 requires the undone action to be named. An unnamed one " +
            "would read as a bare 'Undo'.")
    };

    /// <summary>
    /// The name a rejected add wears in the cart's line, or <see langword="null"/> when
    /// the line priced and stands on its own.
    /// </summary>
    /// <remarks>
    /// Null rather than a "None" member because an accepted line carries nothing to say.
    /// Priced is the common case and names nothing in the cart's most prominent place;
    /// the four refusals do, where an operator would otherwise learn of them at
    /// receipt time. Any other verdict names nothing.
    /// </remarks>
    public static ResourceKey? KeyFor(LinePricingVerdict verdict) => verdict switch
    {
        LinePricingVerdict.PackArchived => SalesEntryStringKeys.PacksBarcodeArchived,
        LinePricingVerdict.PackNotSold => SalesEntryStringKeys.PacksBarcodeNotSold,
        LinePricingVerdict.PackNoPrice => SalesEntryStringKeys.PacksBarcodeNoPrice,
        LinePricingVerdict.PackUnsellable => SalesEntryStringKeys.PacksBarcodeUnsellable,
        _ => null
    };

    /// <summary>
    /// The resource key for an amber sale-type chip, or <see langword="null"/> for an
    /// ordinary sale.
    /// </summary>
    /// <remarks>
    /// Null rather than a "None" mode because a sale with no special purpose has no
    /// indicator to draw, and inventing one would put dead chrome on every ordinary
    /// screen.
    /// </remarks>
    public static ResourceKey? KeyFor(SaleMode mode) => mode switch
    {
        SaleMode.Sale => null,
        SaleMode.Return => StringKeys.SalesModeReturn,
        SaleMode.Exchange => StringKeys.SalesModeExchange,
        SaleMode.ResumedHeldOrder => StringKeys.SalesModeHeld,
        SaleMode.Quotation => StringKeys.SalesModeQuotation,
        SaleMode.Training => StringKeys.SalesModeTraining,
        _ => throw new ArgumentOutOfRangeException(
            nameof(mode),
            mode,
            "POS-023 requires a visible indicator for every mode that is not an ordinary " +
            "sale. A mode with none would look like a sale and be treated as one.")
    };

    /// <summary>The guide group's heading key.</summary>
    public static ResourceKey KeyFor(SalesCommandGroup group) => group switch
    {
        SalesCommandGroup.Selling => StringKeys.SalesGuideGroupSelling,
        SalesCommandGroup.Payment => StringKeys.SalesGuideGroupPayment,
        SalesCommandGroup.CashManagement => StringKeys.SalesGuideGroupCash,
        SalesCommandGroup.Navigation => StringKeys.SalesGuideGroupNavigation,
        SalesCommandGroup.Page => KeyboardStringKeys.GroupPage,
        SalesCommandGroup.Anywhere => KeyboardStringKeys.GroupAnywhere,
        _ => throw new ArgumentOutOfRangeException(nameof(group), group, "Every group needs a heading.")
    };

    /// <summary>The readable legend of a keystroke: <c>Ctrl+Alt+D</c>, <c>Delete</c>.</summary>
    /// <remarks>
    /// The names of the keys and the separator are resources, so the legend is
    /// <c>Ctrl+Alt+D</c> in English and whatever a culture writes in its own.
    /// </remarks>
    public static string Chord(ILocaliser localiser, ShortcutChord chord)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        // An unbound chord has no legend, and the empty string lets a guide row show its name with
        // no keystroke beside it.
        if (!chord.IsPresent)
        {
            return string.Empty;
        }

        // The separator is read once and put after every modifier, so a culture whose separator is
        // a space or a word gets it the same way every time.
        var separator = localiser.Text(StringKeys.SalesKeySeparator);
        var legend = new StringBuilder();

        // Modifiers are tested one by one in the fixed order Ctrl, Shift, Alt, whatever the order
        // of the flags. This keeps the legend in step with ChordParts, so Control|Shift with D
        // gives Ctrl+Shift+D in both.
        if (chord.Modifiers.HasFlag(ShortcutModifiers.Control))
        {
            legend.Append(localiser.Text(StringKeys.SalesKeyControl)).Append(separator);
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Shift))
        {
            legend.Append(localiser.Text(StringKeys.SalesKeyShift)).Append(separator);
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Alt))
        {
            legend.Append(localiser.Text(StringKeys.SalesKeyAlt)).Append(separator);
        }

        // The key always comes last and is never followed by a separator, so Control with D gives
        // Ctrl+D, not Ctrl+D+.
        return legend.Append(KeyLegend(localiser, chord.Key)).ToString();
    }

    /// <summary>
    /// The chord's symbols in press order, one per element: <c>["Ctrl","Shift","D"]</c>
    /// for <c>Ctrl+Shift+D</c>, <c>["Delete"]</c> for a bare key.
    /// </summary>
    /// <remarks>
    /// The structured form the guide's keycaps are built from;
    /// <see cref="Chord"/> is its joined legend, so the two can never disagree on what
    /// the keystroke means. Empty for an unbound action.
    ///
    /// Modifiers come first in the fixed order Ctrl, Shift, Alt.
    /// </remarks>
    public static IReadOnlyList<string> ChordParts(ILocaliser localiser, ShortcutChord chord)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        if (!chord.IsPresent)
        {
            // An unbound chord gives an empty list, never null, so the keycap row draws nothing
            // and needs no null check.
            return [];
        }

        // Four is the most this can hold: three modifiers and the key.
        var parts = new List<string>(4);

        // This must keep the same order as Chord. If the two are ever reordered differently, the
        // keycaps and the joined legend will name one keystroke in two different orders.
        if (chord.Modifiers.HasFlag(ShortcutModifiers.Control))
        {
            parts.Add(localiser.Text(StringKeys.SalesKeyControl));
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Shift))
        {
            parts.Add(localiser.Text(StringKeys.SalesKeyShift));
        }

        if (chord.Modifiers.HasFlag(ShortcutModifiers.Alt))
        {
            parts.Add(localiser.Text(StringKeys.SalesKeyAlt));
        }

        // Joining these parts with the localised separator gives exactly what Chord returns for
        // the same chord.
        parts.Add(KeyLegend(localiser, chord.Key));
        return parts;
    }

    /// <summary>A cart total with its currency's points: <c>$ 4.45</c>.</summary>
    /// <remarks>
    /// A pass-through to the one seam <see cref="IValueFormatter"/> owns, kept as the catalogue's named alias so the guide's rows read the same
    /// as every other sales note.
    /// </remarks>
    public static string Amount(IValueFormatter formatter, Money amount)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        return formatter.Amount(amount);
    }

    /// <summary>A quantity with its unit's points: <c>2.5 kg</c>, never a bare number.</summary>
    /// <remarks>
    /// A pass-through to the one seam <see cref="IValueFormatter"/> owns.
    /// </remarks>
    public static string QuantityWithUnit(IValueFormatter formatter, Quantity quantity)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        return formatter.Quantity(quantity);
    }

    /// <summary>
    /// Only the keys listed here have localised names. Any other key falls back to its enum member
    /// name, so a letter key reads as its letter.
    /// </summary>
    private static string KeyLegend(ILocaliser localiser, ShortcutKey key) => key switch
    {
        ShortcutKey.Delete => localiser.Text(StringKeys.SalesKeyDelete),
        ShortcutKey.Up => localiser.Text(StringKeys.SalesKeyUp),
        ShortcutKey.Down => localiser.Text(StringKeys.SalesKeyDown),
        ShortcutKey.Enter => localiser.Text(StringKeys.SalesKeyEnter),
        ShortcutKey.Escape => localiser.Text(StringKeys.SalesKeyEscape),
        ShortcutKey.End => localiser.Text(StringKeys.SalesKeyEnd),
        ShortcutKey.Plus => localiser.Text(StringKeys.SalesKeyPlus),
        ShortcutKey.Minus => localiser.Text(StringKeys.SalesKeyMinus),
        ShortcutKey.Slash => localiser.Text(MoreActionsStringKeys.KeySlash),
        ShortcutKey.Zero => "0",
        _ => key.ToString()
    };
}
