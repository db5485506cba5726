using System.Collections.Frozen;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sales;

/// <summary>
/// The one shortcut list every surface reads: pointer affordances, the
/// shortcut guide, and the global dispatcher.
///
/// <para>Binding touch (a new shipped command binds the same PR; the retrofit is done):</para>
/// <list type="bullet">
///   <item><description>New screen: one <c>Bind(...)</c> per command, with a
///     <see cref="ShortcutScope.Page"/> scope naming the screen. Copy what the file does today, including
///     its quirks. Keep the cashier's keys where they exist: F2 search mode, Ctrl+E product search, F3/F4
///     hold and resume, Ctrl+End bill, Ctrl+Enter bill by text, Ctrl+D discount, End pay, Ctrl+Shift+R
///     reprint, Ctrl+Shift+Delete clear. Never join the F1-F3 numpad payment column.</description></item>
///   <item><description>New command: give it a <see cref="SalesCommand"/>, bind it under that group, add it
///     to the Commands list in <c>Resources/help-guide.en-MY.json</c>, and - the retrofit - bind it in
///     the page that already has the function.</description></item>
///   <item><description>Changed binding: copy NAMES never print chords (guard
///     <c>CustomersWorkspaceTests.TheCustomersShortcutCopyCarriesNoKeyChord</c>) and no label hardcodes one.
///     Reads index <see cref="Shipped"/> - no parallel key list.</description></item>
/// </list>
/// </summary>
public static class ShortcutProfile
{
    /// <summary>Every shipped binding: the single default and nothing else.</summary>
    public static IReadOnlyList<ShortcutBinding> Shipped => ShippedBindings;

    /// <summary>The binding for a key chord in the counter or everywhere scope, or null.</summary>
    public static ShortcutBinding? Find(ShortcutChord chord) =>
        ByChord.TryGetValue(chord, out var found) ? found : null;

    /// <summary>
    /// May this chord be bound to the command? Escape, Enter alone and Alt+F4 are refused.
    /// A command whose shipped binding sits outside the counter under another chord takes the new chord
    /// only as a function key or with Ctrl or Alt; every other chord is usable.
    /// </summary>
    public static bool IsUsable(SalesCommand command, ShortcutChord chord)
    {
        // An absent chord means the command is left unbound, which is always allowed.
        if (!chord.IsPresent)
        {
            return true;
        }

        // Escape with any modifiers, plain Enter and Alt+F4 with any extra modifiers are refused
        // for every command; Ctrl+Enter passes this check.
        if (chord.Key == ShortcutKey.Escape ||
            (chord.Key == ShortcutKey.Enter && chord.Modifiers == ShortcutModifiers.None) ||
            (chord.Key == ShortcutKey.F4 && chord.Modifiers.HasFlag(ShortcutModifiers.Alt)))
        {
            return false;
        }

        // The first shipped binding for the command decides its scope; the nullable cast lets
        // FirstOrDefault yield null rather than a default struct when the command has no shipped
        // binding.
        var binding = ShippedBindings.Where(binding => binding.Command == command).Select(binding => (ShortcutBinding?)binding).FirstOrDefault();
        // Counter commands, commands with no shipped binding, and a chord equal to the shipped one
        // all pass; only a command shipped outside the counter and moved to another chord meets
        // the stricter test below.
        if (binding is not { Scope: not ShortcutScope.Counter } || binding.Value.Chord == chord)
        {
            return true;
        }

        // F1 to F12 rely on the enum holding the function keys as one contiguous run; a key
        // inserted between them in ShortcutKey would silently change this range.
        return chord.Key is >= ShortcutKey.F1 and <= ShortcutKey.F12 ||
               chord.Modifiers.HasFlag(ShortcutModifiers.Control) ||
               chord.Modifiers.HasFlag(ShortcutModifiers.Alt);
    }

    /// <summary>
    /// Is this chord reserved by a shipped command? The capture uses it to stop rebinding the sell keys:
    /// Ctrl+S is Save, so nobody may take it for Park, and Enter off the sales page belongs to the page.
    /// </summary>
    public static bool IsCounterKey(ShortcutChord chord) =>
        chord.IsPresent && ShippedBindings.Any(binding =>
            binding.Chord == chord && ShortcutPlaces.Overlap(binding.Scope, binding.Screen, ShortcutScope.Counter, null));

    /// <summary>The shipped chord for a command, for a screen still renting the profile by name.</summary>
    public static ShortcutChord? ChordFor(SalesCommand command) =>
        FirstChordByCommand.TryGetValue(command, out var chord) ? chord : null;

    /// <summary>
    /// Every chord two shipped commands share where their places meet: a staff re-point or a page open
    /// must point at a reading that fires nothing it did not say. Reserved keys - F1, F12
    /// and Alt+F4 - are never blank, so a re-point can never take one.
    /// </summary>
    public static IReadOnlyList<ShortcutConflict> Conflicts(IReadOnlyList<ShortcutBinding> bindings)
    {
        // A null list throws at once rather than being treated as having no conflicts.
        ArgumentNullException.ThrowIfNull(bindings);
        var conflicts = new List<ShortcutConflict>();
        // Unbound entries are skipped so that many commands left without a chord are never
        // reported as sharing one.
        foreach (var group in bindings.Where(binding => binding.Chord.IsPresent).GroupBy(binding => binding.Chord))
        {
            var members = group.ToArray();
            HashSet<SalesCommand>? clash = null;
            for (var first = 0; first < members.Length; first++)
            {
                for (var second = first + 1; second < members.Length; second++)
                {
                    // A command bound twice under one chord is not a clash with itself; two
                    // different commands clash only where their scope and screen places overlap.
                    if (members[first].Command != members[second].Command &&
                        ShortcutPlaces.Overlap(members[first].Scope, members[first].Screen, members[second].Scope, members[second].Screen))
                    {
                        (clash ??= []).Add(members[first].Command);
                        // The set absorbs repeats, so a command that clashes with several others
                        // is listed once per chord.
                        _ = clash.Add(members[second].Command);
                    }
                }
            }

            // The set is created only on the first clash, so a chord whose sharers never overlap
            // adds nothing.
            if (clash != null)
            {
                // Commands are ordered so the conflict list is stable whatever order the input
                // bindings arrive in.
                conflicts.Add(new(group.Key, [.. clash.Order()]));
            }
        }

        // An empty input, or one with no overlapping shared chords, yields an empty list, never
        // null.
        return conflicts;
    }

    private static ShortcutBinding[] BuildShipped()
    {
        // Most selling keys need only the right to create a sale; the rest name their own
        // permission.
        var sellReview = Permissions.SalesCreate;
        var bindings = new List<ShortcutBinding>
        {
            // The numbered keys: where a function key jams a phone or sits off a laptop's reach.
            Bind(SalesCommand.SwitchSearchMode, ShortcutChord.Of(ShortcutKey.F2), SalesCommandGroup.Selling, sellReview),
            // Ctrl+N is the page "New" every page binds; the classic Ctrl+Alt+N stays beside it.
            Bind(SalesCommand.NewSale, ShortcutChord.CtrlAlt(ShortcutKey.N), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.HoldSale, ShortcutChord.Of(ShortcutKey.F3), SalesCommandGroup.Selling, Named("sales.hold")),
            Bind(SalesCommand.ResumeHeldSale, ShortcutChord.Of(ShortcutKey.F4), SalesCommandGroup.Selling, Named("sales.resume_own")),
            Bind(SalesCommand.SelectCustomer, ShortcutChord.Of(ShortcutKey.F6), SalesCommandGroup.Selling, Permissions.CustomerView),
            Bind(SalesCommand.ChooseSalesperson, ShortcutChord.Of(ShortcutKey.F7), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.ProductSearch, ShortcutChord.Ctrl(ShortcutKey.E), SalesCommandGroup.Selling, sellReview),
            // Ctrl+Q is Quantity, and Ctrl+U was taken from it so the two could never be told apart.
            Bind(SalesCommand.ChangeQuantity, ShortcutChord.Ctrl(ShortcutKey.Q), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.ChangePrice, ShortcutChord.Ctrl(ShortcutKey.P), SalesCommandGroup.Selling, Named("sales.change_price")),
            Bind(SalesCommand.ClearSale, ShortcutChord.CtrlShift(ShortcutKey.Delete), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.DeleteSelectedLine, ShortcutChord.Of(ShortcutKey.Delete), SalesCommandGroup.Selling, Named("sales.void_line")),
            Bind(SalesCommand.ApplyDiscount, ShortcutChord.Ctrl(ShortcutKey.D), SalesCommandGroup.Selling, Named("sales.discount_line")),
            Bind(SalesCommand.FireToKitchen, ShortcutChord.Ctrl(ShortcutKey.F2), SalesCommandGroup.Selling, Named("sales.fire_to_kitchen")),
            Bind(SalesCommand.OtherItem, ShortcutChord.Ctrl(ShortcutKey.I), SalesCommandGroup.Selling, Permissions.SalesCustomItem),
            Bind(SalesCommand.FindProduct, ShortcutChord.Ctrl(ShortcutKey.F), SalesCommandGroup.Selling, Permissions.CatalogView),
            // Enter on a grid row is its commit, and Ctrl+Enter stays that commit's build-several
            // sibling (19.15); the inspected profile never bound that chord, so this takes it
            // for the dialog - the taskbook's quick-add layer, prebuilt.
            Bind(SalesCommand.FindProductAddAndKeep, ShortcutChord.Ctrl(ShortcutKey.Enter), SalesCommandGroup.Selling, sellReview, ShortcutScope.Dialog, "find-product"),
            Bind(SalesCommand.NextCartLine, ShortcutChord.Of(ShortcutKey.Down), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.PreviousCartLine, ShortcutChord.Of(ShortcutKey.Up), SalesCommandGroup.Selling, sellReview),
            // A numpad Plus or Minus that Up or Down cannot take: one more, one less, off a full grid.
            Bind(SalesCommand.IncreaseQuantity, ShortcutChord.Of(ShortcutKey.Plus), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.DecreaseQuantity, ShortcutChord.Of(ShortcutKey.Minus), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.UndoLastAction, ShortcutChord.Ctrl(ShortcutKey.Z), SalesCommandGroup.Selling, sellReview),
            Bind(SalesCommand.StartReturn, ShortcutChord.Ctrl(ShortcutKey.R), SalesCommandGroup.Selling, Named("sales.return")),
            Bind(SalesCommand.ReturnWithoutReceipt, ShortcutChord.CtrlAlt(ShortcutKey.R), SalesCommandGroup.Selling, Named("sales.return")),
            // End pays, and plain Enter stays the numpad commit a click lands on.
            Bind(SalesCommand.OpenPayment, ShortcutChord.Of(ShortcutKey.End), SalesCommandGroup.Payment, sellReview),
            Bind(SalesCommand.ReprintLastReceipt, ShortcutChord.CtrlShift(ShortcutKey.R), SalesCommandGroup.Payment, Named("sales.reprint")),
        };

        // Added between the payment and invoice-discount bindings, so their position in shipped
        // order, and so which binding lookups pick first, follows from this call's place.
        AddUnpaidBillBindings(bindings, SalesCommandGroup.Payment, sellReview);
        bindings.AddRange(
        [
            Bind(SalesCommand.ApplyInvoiceDiscount, ShortcutChord.CtrlShift(ShortcutKey.D), SalesCommandGroup.Payment, Permissions.SalesDiscountInvoice),
            Bind(SalesCommand.OpenCashDrawer, ShortcutChord.Ctrl(ShortcutKey.O), SalesCommandGroup.CashManagement, Named("cash.open_drawer")),
            Bind(SalesCommand.OpenCashManagement, ShortcutChord.CtrlAlt(ShortcutKey.C), SalesCommandGroup.CashManagement, Permissions.CashView),
            Bind(SalesCommand.OpenDashboard, ShortcutChord.CtrlAlt(ShortcutKey.D), SalesCommandGroup.Navigation, Permissions.DashboardView),
            Bind(SalesCommand.OpenReports, ShortcutChord.Alt(ShortcutKey.R), SalesCommandGroup.Navigation, Permissions.ReportViewSales),
            Bind(SalesCommand.OpenInventory, ShortcutChord.Alt(ShortcutKey.I), SalesCommandGroup.Navigation, Permissions.InventoryView),
            Bind(SalesCommand.OpenCustomers, ShortcutChord.Alt(ShortcutKey.C), SalesCommandGroup.Navigation, Permissions.CustomerView),
            Bind(SalesCommand.OpenSuppliers, ShortcutChord.Alt(ShortcutKey.S), SalesCommandGroup.Navigation, Named("supplier.view")),
            Bind(SalesCommand.OpenAccounting, ShortcutChord.Alt(ShortcutKey.A), SalesCommandGroup.Navigation, Named("finance.view")),
            Bind(SalesCommand.OpenSettings, ShortcutChord.CtrlAlt(ShortcutKey.S), SalesCommandGroup.Navigation, Permissions.SettingsManage),
            // Reserved: F1 is the guide key wherever focus sits, and
            // Alt+F4 is the platform's close (the desktop host disables it in a cashier window; a
            // service-room window lets it close the window, never the app - its logged-in exemption).
            Bind(SalesCommand.ShortcutGuide, ShortcutChord.Of(ShortcutKey.F1), SalesCommandGroup.Anywhere, null, ShortcutScope.Everywhere),
            Bind(SalesCommand.LockOrSwitchUser, ShortcutChord.Of(ShortcutKey.F12), SalesCommandGroup.Navigation, null),
            Bind(SalesCommand.ToggleNavigation, ShortcutChord.Ctrl(ShortcutKey.M), SalesCommandGroup.Navigation, null),
            Bind(SalesCommand.MoreActions, ShortcutChord.Of(ShortcutKey.Slash), SalesCommandGroup.Selling, null),
            // Ctrl+L, Net POS's user switch: it locks the locked-to-a-user terminal into system setup
            // (the Sales host routes it) and cycles a people terminal (a service page falls to it).
            Bind(SalesCommand.LockTerminal, ShortcutChord.Ctrl(ShortcutKey.L), SalesCommandGroup.Anywhere, null, ShortcutScope.Window),
            Bind(SalesCommand.ToggleFullScreen, ShortcutChord.Of(ShortcutKey.F11), SalesCommandGroup.Anywhere, null, ShortcutScope.Window),
            Bind(SalesCommand.ZoomIn, ShortcutChord.Ctrl(ShortcutKey.Plus), SalesCommandGroup.Anywhere, null, ShortcutScope.Window),
            Bind(SalesCommand.ZoomOut, ShortcutChord.Ctrl(ShortcutKey.Minus), SalesCommandGroup.Anywhere, null, ShortcutScope.Window),
            Bind(SalesCommand.ZoomReset, ShortcutChord.Ctrl(ShortcutKey.Zero), SalesCommandGroup.Anywhere, null, ShortcutScope.Window),

            // === Page keys: the ledger's shared eleven ===
            // Ctrl+F, Ctrl+N and Ctrl+S are shared by every page that binds them, so each is
            // carried by every page's own entry; everything else belongs to one screen id.
            Bind(SalesCommand.PageFind, ShortcutChord.Ctrl(ShortcutKey.F), SalesCommandGroup.Page, null, ShortcutScope.Page),
            Bind(SalesCommand.PageNew, ShortcutChord.Ctrl(ShortcutKey.N), SalesCommandGroup.Page, null, ShortcutScope.Page),
            Bind(SalesCommand.PageSave, ShortcutChord.Ctrl(ShortcutKey.S), SalesCommandGroup.Page, null, ShortcutScope.Page),
            Bind(SalesCommand.PageSaveAndAdd, ShortcutChord.Ctrl(ShortcutKey.Enter), SalesCommandGroup.Page, null, ShortcutScope.Page),
            Bind(SalesCommand.PagePrint, ShortcutChord.Ctrl(ShortcutKey.P), SalesCommandGroup.Page, null, ShortcutScope.Page),
            Bind(SalesCommand.PageRefresh, ShortcutChord.Of(ShortcutKey.F5), SalesCommandGroup.Page, null, ShortcutScope.Page),
            Bind(SalesCommand.CountToggleMode, ShortcutChord.Ctrl(ShortcutKey.M), SalesCommandGroup.Page, null, ShortcutScope.Page, "counts"),
            Bind(SalesCommand.CountRecount, ShortcutChord.Ctrl(ShortcutKey.R), SalesCommandGroup.Page, null, ShortcutScope.Page, "counts"),
            Bind(SalesCommand.AttendanceMarkEveryone, ShortcutChord.Ctrl(ShortcutKey.M), SalesCommandGroup.Page, null, ShortcutScope.Page, "attendance"),
            Bind(SalesCommand.ReceiveScan, ShortcutChord.Of(ShortcutKey.F2), SalesCommandGroup.Page, null, ShortcutScope.Page, "goods-received"),
            // Setup's search is the shipped ask: `/` opens it from anywhere on the page and Up / Down step
            // its results, so the back-office section rides the sales model rather than minting one of
            // its own. Arrow stepping reads only while the add-a-device phrase offers its search, so no
            // typing is punished.
            Bind(SalesCommand.SetupSearch, ShortcutChord.Of(ShortcutKey.Slash), SalesCommandGroup.Page, null, ShortcutScope.Page, "setup"),
            // Ctrl+Shift+A is the page's own Arrange toggle (Ctrl+A stays select-all in a text field);
            // no whole-window arrange - the per-screen section is the laid-down keymap.
            Bind(SalesCommand.DashboardArrange, ShortcutChord.CtrlShift(ShortcutKey.A), SalesCommandGroup.Page, null, ShortcutScope.Page, "dashboard"),
            // F2 switch user - the page's own search, clear and confirm fields traverse around it.
            Bind(SalesCommand.SignInSwitchUser, ShortcutChord.Of(ShortcutKey.F2), SalesCommandGroup.Page, null, ShortcutScope.Page, "signin"),
            // The page's own declarations: a test print, a clean list, and rename / duplicate the
            // open design (F2, spreadsheet-native). Desktop only; none on the phone service page.
            Bind(SalesCommand.LabelsTestPrint, ShortcutChord.Ctrl(ShortcutKey.T), SalesCommandGroup.Page, null, ShortcutScope.Page, "labels"),
            Bind(SalesCommand.LabelsClearList, ShortcutChord.Ctrl(ShortcutKey.Delete), SalesCommandGroup.Page, null, ShortcutScope.Page, "labels"),
            // Ctrl+D is fill-down through the block a multi-select cell joins (copy the bound cell
            // down) - a spreadsheet table's own command; Ctrl+Shift+D stays duplicate-the-open-design,
            // since the rule is retargeted only where a table is bound, never the command renamed.
            Bind(SalesCommand.VariantsFillDown, ShortcutChord.Ctrl(ShortcutKey.D), SalesCommandGroup.Page, null, ShortcutScope.Page, "products"),
            Bind(SalesCommand.LabelsDuplicate, ShortcutChord.CtrlShift(ShortcutKey.D), SalesCommandGroup.Page, null, ShortcutScope.Page, "labels"),
            Bind(SalesCommand.LabelsRename, ShortcutChord.Of(ShortcutKey.F2), SalesCommandGroup.Page, null, ShortcutScope.Page, "labels"),
            // Ctrl+Shift+K checks every connection, kitchen double included.
            Bind(SalesCommand.DeviceCheck, ShortcutChord.CtrlShift(ShortcutKey.K), SalesCommandGroup.Page, null, ShortcutScope.Page, "devices"),
            Bind(SalesCommand.BulkEditMenus, ShortcutChord.Ctrl(ShortcutKey.M), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            // The laid-down taskbook: fill-down the block, copy the cell, paste the copy,
            // undo and redo (laid down with the edit model), and jump to the next refusal - the
            // DevExpress model, chords as built taken from a spreadsheet's own muscle memory.
            Bind(SalesCommand.BulkEditFillDown, ShortcutChord.Ctrl(ShortcutKey.D), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            Bind(SalesCommand.BulkEditCopy, ShortcutChord.Ctrl(ShortcutKey.C), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            Bind(SalesCommand.BulkEditPaste, ShortcutChord.Ctrl(ShortcutKey.V), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            Bind(SalesCommand.BulkEditUndo, ShortcutChord.Ctrl(ShortcutKey.Z), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            Bind(SalesCommand.BulkEditRedo, ShortcutChord.Ctrl(ShortcutKey.Y), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            Bind(SalesCommand.BulkEditChangeSelected, ShortcutChord.Ctrl(ShortcutKey.H), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            Bind(SalesCommand.BulkEditNextRefusal, ShortcutChord.Of(ShortcutKey.F8), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            Bind(SalesCommand.BulkCreateOptions, ShortcutChord.CtrlShift(ShortcutKey.O), SalesCommandGroup.Page, null, ShortcutScope.Page, "bulk-edit"),
            // The catcher's intake repeats Goods received's key (set up Catalogue Library).
            Bind(SalesCommand.LibraryScan, ShortcutChord.Of(ShortcutKey.F2), SalesCommandGroup.Page, null, ShortcutScope.Page, "catalogue-library"),
        ]);

        // Bindings whose command maps to a feature the edition lacks are dropped here, after every
        // list is built, so every lookup built from ShippedBindings also lacks them. A command
        // with no feature passes only as far as EditionFeatures.Has accepts null.
        return bindings.Where(binding => EditionFeatures.Has(FeatureOf(binding.Command))).ToArray();
    }

    /// <summary>The feature a command's keys ride: editions without the feature carry none of its keys.</summary>
    public static Feature? FeatureOf(SalesCommand command) => command switch
    {
        SalesCommand.PrintUnpaidBill or SalesCommand.SendUnpaidBillJpg => Feature.PendingBills,
        SalesCommand.ChooseSalesperson => Feature.SalespersonEmployeeLink,
        SalesCommand.FireToKitchen => Feature.KitchenPrinting,
        SalesCommand.OpenDashboard or SalesCommand.OpenReports or SalesCommand.DashboardArrange => Feature.Reports,
        SalesCommand.CountToggleMode or SalesCommand.CountRecount => Feature.StocktakeCounts,
        SalesCommand.AttendanceMarkEveryone => Feature.StaffTime,
        SalesCommand.LabelsTestPrint or SalesCommand.LabelsClearList or SalesCommand.LabelsDuplicate
            or SalesCommand.LabelsRename => Feature.LabelDesigner,
        SalesCommand.VariantsFillDown => Feature.ItemVariants,
        SalesCommand.BulkCreateOptions => Feature.ItemVariants,
        SalesCommand.DeviceCheck => Feature.DeviceDiagnostics,
        SalesCommand.BulkEditMenus or SalesCommand.BulkEditFillDown or SalesCommand.BulkEditCopy
            or SalesCommand.BulkEditPaste or SalesCommand.BulkEditUndo or SalesCommand.BulkEditRedo
            or SalesCommand.BulkEditChangeSelected or SalesCommand.BulkEditNextRefusal => Feature.QuickCatalogueEdit,
        SalesCommand.LibraryScan => Feature.QuickCatalogueEdit,
        _ => null,
    };

    /// <summary>
    /// A command that exists physically rather than performing anything in the shell: Ctrl+N is every
    /// page's own New button, consumed but done by nobody here. Help lists it like any other ready
    /// command, so the badge path serves it - without a key, since Practice means performing.
    /// </summary>
    public static bool IsPerformedByNothing(SalesCommand command) => command == SalesCommand.PageNew;

    /// <summary>
    /// Ctrl+Enter is also shipped for FindProductAddAndKeep and PageSaveAndAdd; the unpaid-bill
    /// Dialog scope with its own screen id keeps it apart from those, as far as
    /// ShortcutPlaces.Overlap separates dialogs by screen.
    /// </summary>
    private static void AddUnpaidBillBindings(List<ShortcutBinding> into, SalesCommandGroup group, PermissionKey create)
    {
        // Counter scope by default, so Ctrl+End enters the chord index that Find reads.
        into.Add(Bind(SalesCommand.PrintUnpaidBill, ShortcutChord.Ctrl(ShortcutKey.End), group, create));
        into.Add(Bind(SalesCommand.SendUnpaidBillJpg, ShortcutChord.Ctrl(ShortcutKey.Enter), group, create,
            ShortcutScope.Dialog, "unpaid-bill"));
    }

    /// <summary>
    /// Scope defaults to Counter and screen to null, so a binding that names neither is a counter
    /// key visible to Find and IsCounterKey.
    /// </summary>
    private static ShortcutBinding Bind(
        SalesCommand command,
        ShortcutChord chord,
        SalesCommandGroup group,
        PermissionKey? requiredPermission,
        ShortcutScope scope = ShortcutScope.Counter,
        string? screen = null)
        => new(command, chord, group, requiredPermission, scope, screen);

    /// <summary>
    /// Permissions without a constant in Permissions are made from their name here; a mistyped name
    /// yields a different key and is not caught at this point.
    /// </summary>
    private static PermissionKey Named(string name) => PermissionKey.For(name);

    /// <summary>
    /// Static fields initialise in textual order, so ShippedBindings must stay above ByChord and
    /// FirstChordByCommand, which read it; moving it below would leave them building from null and
    /// fail the type initialiser.
    /// </summary>
    private static readonly ShortcutBinding[] ShippedBindings = BuildShipped();
    /// <summary>
    /// Only Counter and Everywhere bindings are indexed, so a Page, Dialog or Window chord never
    /// answers Find. Where two such bindings share a chord, the first in shipped order wins, so
    /// insertion order in BuildShipped decides which command Find returns.
    /// </summary>
    private static readonly FrozenDictionary<ShortcutChord, ShortcutBinding> ByChord = ShippedBindings
        .Where(binding => binding.Scope is ShortcutScope.Counter or ShortcutScope.Everywhere)
        .GroupBy(binding => binding.Chord)
        .ToFrozenDictionary(group => group.Key, group => group.First());
    /// <summary>
    /// A command bound more than once keeps only its first present chord in shipped order; a
    /// binding with no chord never enters, so ChordFor returns null for it.
    /// </summary>
    private static readonly FrozenDictionary<SalesCommand, ShortcutChord> FirstChordByCommand = ShippedBindings
        .Where(binding => binding.Chord.IsPresent)
        .GroupBy(binding => binding.Command)
        .ToFrozenDictionary(group => group.Key, group => group.First().Chord);
}
