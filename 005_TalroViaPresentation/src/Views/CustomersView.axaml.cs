using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Interchange;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Features.CustomerGroups;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
namespace TalroVia.Presentation.Views;

/// <summary>
/// The customer register, same four-register spine as the merchandise one: the
/// <b>list</b> and its <b>history</b> share the page, the <b>account</b> slides
/// over the history behind the Customer drawer, and the seller file switches the
/// known-parties marker on the drawer.
///
/// <para>
/// A wholesale sibling is <b>ordinary</b> here and stays that way: no
/// salesperson record, no place on the lists, no seller marker. Only a retail
/// customer keeps the chosen person on the file.
/// </para>
/// </summary>
public sealed partial class CustomersView : UserControl, IPageViewLifecycle
{
    /// <summary>
    /// Resolved once in the constructor and disposed once the page leaves the tree for good;
    /// nothing on the page re-resolves it, so a re-attach in the same pass reuses the same model.
    /// </summary>
    private readonly CustomersViewModel model;

    /// <summary>The row a press or ⏎ opened; over on ⎋.</summary>
    private CustomerRowViewModel? opener;

    /// <summary>
    /// A page can be re-attached during one visit (a modal host re-inserting it,
    /// a tab switch): a first attachment is the cue to load once, a <b>re-attach</b>
    /// must not reload the register over the operator's state.
    /// </summary>
    private bool attached;

    /// <summary>
    /// The history, made once by the code-behind and added after the fixed ones.
    /// Its place is drawn over the later ones: the register, shown again, is
    /// painted on top of it.
    /// </summary>
    private CustomerHistoryView? historyView;

    public CustomersView(CustomersViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        // The view model is set before any handler or section is wired, because
        // AddCreditSections and AddGroupSections read its Account, GroupPicker and
        // ChangeGroupDialog.
        this.model = model;
        DataContext = model;
        // The page takes the keyboard on a click on its blank area, so its keys answer there too.
        Focusable = true;
        Background = Brushes.Transparent;

        // The table, the visual tree and the model are subscribed here, once per page instance;
        // only the model subscription is undone on detach.
        ResultsTable.ItemInvoked += OnItemInvoked;
        ResultsTable.SortRequested += OnSortRequested;
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
        model.PropertyChanged += OnModelChanged;
        // Credit sections come first: AddGroupSections reads AccountPage, which AddCreditSections
        // sets, so swapping these two calls leaves the change-group link out.
        AddCreditSections();
        AddGroupSections();
        // A page composed for a customer's history (See history from a statement) had it opened
        // before this view listened, so it is built here.
        EnsureHistoryView();
    }

    /// <summary>The customer's account page, present only when the record has an account.</summary>
    internal CustomerAccountView? AccountPage { get; private set; }

    /// <inheritdoc/>
    /// <remarks>
    /// Nothing is replayed on a return: this version's account, history and register hold no
    /// notice back while the page is hidden (the first showing loads and focuses in OnAttached).
    /// </remarks>
    public void OnPageShown(bool firstTime)
    {
    }

    /// <inheritdoc/>
    public void OnPageHidden()
    {
    }

    /// <summary>The menu's Customer list chosen again shows the list, from a history or an account as their Back does.</summary>
    public void OnPageChosenAgain()
    {
        if (model.IsAnyDialogOpen)
            return;
        model.CloseHistory();
        CloseAccount();
    }

    /// <summary>
    /// Balance is table-only (an actual column, present only when the caller may
    /// see it), and the four changes a customer inherits from the sibling
    /// screen: the live balance strip, the opening-balance fence, the credit-blocked
    /// switch (own row), and the retail-account form with its tray of dialogs.
    /// </summary>
    private void AddCreditSections()
    {
        BalanceSlot.Content = new CustomerBalanceStrip();
        OpeningSlot.Content = new CustomerOpeningBalanceSection();
        CreditBlockedSlot.Content = new CustomerCreditBlockedSwitch();

        // The decision is taken once at construction, so a change of CanSeeBalances during the
        // visit does not add or remove the two columns.
        if (model.CanSeeBalances)
        {
            // The two money columns are present only when the caller may see the
            // numbers; a cashier's table keeps the four-column shape and an honest
            // full-width name.
            ResultsTable.Columns[0].Width = new GridLength(520);
            ResultsTable.Columns.Add(BalanceColumn());
            ResultsTable.Columns.Add(LastEntryColumn());
        }

        // The retail account form (undrawn, and absent on a wholesale sibling),
        // its folded summary, and a tray whose own dialogs paint on top of it.
        if (model.Account is { } account)
        {
            AccountPage = new CustomerAccountView { DataContext = account };
            AccountSlot.Content = AccountPage;

            // A Panel stacks its children in the same cell, so each later dialog is painted over
            // the ones added before it.
            var tray = new Panel();
            tray.Children.Add(new CustomerAccountDialogs { DataContext = account });

            if (account.ReceiveMoneyPanel is { } receiveMoney)
            {
                // Shown binds IsVisible to IsOpen on the inherited DataContext, which here is the
                // panel's own view model, so each panel shows only while its model is open.
                tray.Children.Add(Shown(new ReceiveMoneyPanel { DataContext = receiveMoney }));
            }

            if (account.CreditLimitPanel is { } creditLimit)
            {
                tray.Children.Add(Shown(new CreditLimitPanel { DataContext = creditLimit }));
            }

            if (account.RefundMoneyPanel is { } refundMoney)
            {
                tray.Children.Add(Shown(new RefundMoneyPanel { DataContext = refundMoney }));
            }

            AccountDialogSlot.Content = tray;
        }
    }

    /// <summary>
    /// The group picker in the drawer (the field card spans its two columns), the
    /// account's change-group link and drawn form (when money is allowed), and
    /// the group register's form in the variant dialog slot.
    /// </summary>
    private void AddGroupSections()
    {
        if (model.GroupPicker is { } picker)
        {
            GroupFieldSlot.Content = new CustomerGroupField { DataContext = picker };
        }

        // The summary is self-contained, and the form only opens over the
        // summary, so both ride one slot.
        if (AccountPage is { } accountPage)
        {
            accountPage.ChangeGroupSlot.Content =
                new CustomerChangeGroupLink { DataContext = accountPage.DataContext };
        }

        if (model.ChangeGroupDialog is { } change)
        {
            var panel = new ChangeGroupPanel(change);
            // Bound with an explicit Source because ChangeGroupPanel takes its model through the
            // constructor rather than inheriting the page's DataContext.
            panel.Bind(IsVisibleProperty, new ReflectionBinding(nameof(change.IsOpen)) { Source = change });
            GroupDialogSlot.Content = panel;
        }
    }

    /// <summary>
    /// A task the code-behind arms, surfaced exactly as a view-model's commands
    /// are; teardown is not reported because the page is gone with it.
    /// </summary>
    internal static void Observe(Task running) => ViewTasks.Observe(running);

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs _)
    {
        // A re-attach during the same visit returns here, so the register is not reloaded over the
        // operator's search, sort or open record.
        if (attached)
        {
            model.PropertyChanged += OnModelChanged;
            return;
        }

        attached = true;
        // The load runs unawaited; Observe surfaces its failure the way a command's failure is
        // surfaced.
        Observe(model.LoadAsync());

        // Land where work begins: a customer register opens for identifying a
        // party, so the cursor goes straight to the text box. Next-pass, so the
        // field is attached and sized when it takes the focus.
        Dispatcher.UIThread.Post(
            () => SearchBox.FocusInput(),
            DispatcherPriority.Background);
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs _)
    {
        // Unsubscribing keeps OnModelChanged from running while the page is off the tree; a
        // re-attach subscribes again. The model is disposed only when no re-attach follows in the
        // same pass.
        model.PropertyChanged -= OnModelChanged;
        Dispatcher.UIThread.Post(() => { if (!this.IsAttachedToVisualTree()) model.Dispose(); });
    }

    private void OnItemInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is CustomerRowViewModel row)
        {
            // Remembered before the open starts, so the row is known even while OpenAsync is still
            // running.
            opener = row;
            Observe(model.OpenAsync(row));
        }
    }

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        model.SortBy(e.MemberPath, e.Direction);
        // Marked handled so the table does not also sort its own rows; the order comes from the
        // model.
        e.Handled = true;
    }

    /// <summary>
    /// Over the joint shortcuts on the history and the register (the same four,
    /// over the same two pages: a history refreshes and a register narrows).
    /// </summary>
    /// <remarks>
    /// Page shortcuts over a drawn modal, which captures the press first
    /// (Escape/⏎ close it with its state intact, by the tunnel's priority);
    /// where the drawer is up, it is an invitation to act on the record rather
    /// than an abandon.
    /// </remarks>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Open for edit: persist from anywhere on the form.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.IsFormShowing)
        {
            // Save is checked before the dialog guard, so the checkout key still saves while a
            // dialog is open over the form.
            Observe(model.SaveAsync());
            e.Handled = true;
            return;
        }

        // The rest are page shortcuts: quiet where a dialog is open, and over
        // an account page they shade with the balance behind.
        if (model.IsAnyDialogOpen)
        {
            // Every shortcut below is silenced while any dialog is open, including Escape for the
            // history and the account; Escape closes the account's open drawer instead.
            // Escape closes the change-group panel, as its Cancel button shows, also from outside it.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && model.ChangeGroupDialog is { IsOpen: true } change)
            {
                change.Cancel();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None) e.Handled = model.Account?.DismissDialog() == true;
            return;
        }

        // Escape is the form's cancel: it closes the drawer, asking first when something is typed.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && model.IsFormShowing)
        {
            model.RequestCloseForm();
            e.Handled = true;
            return;
        }

        // Ctrl+N arms a new customer from the register list (the form opens with
        // the name field capturing composition keys, the merchandise page's
        // discipline) , the second path Esc returns from.
        if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.IsListOpen)
        {
            model.BeginCreate();
            e.Handled = true;
            return;
        }

        // Over the register, the open one's account and over the history, the
        // idle watcher's: the name filter.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.IsListOpen)
        {
            SearchBox.FocusInput();
            e.Handled = true;
            return;
        }

        // The same key as the register's search falls through to here only when the list is not
        // open, so it reaches the history's search instead.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e)
            && model.IsHistoryOpen && historyView is not null)
        {
            historyView.FocusSearch();
            e.Handled = true;
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageRefresh, e) && model.IsHistoryOpen
            && historyView is not null)
        {
            historyView.Refresh();
            e.Handled = true;
            return;
        }

        // An open history shades over the register; ⎋ answers overlays — over it,
        // back to the register (its mirror is the account's), whole and unchanged.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None
            && model.IsHistoryOpen)
        {
            model.CloseHistory();
            e.Handled = true;
            return;
        }

        // ⎋ over an open account returns to the record it opened over, whole
        // and unchanged, the page's own <c>Back</c>.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None
            && model.IsAccountOpen)
        {
            CloseAccount();
            e.Handled = true;
        }
    }

    // ----- the account, over the late scope --------------------------------

    /// <summary>⎋ and the explicit back, the same close as the history's: over the history.</summary>
    private void CloseAccount() => model.Account?.Close();

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The late scope is folded under <c>IsHistoryOpen</c> (built once,
        // `IsVisible` flipped after the fixed scopes); drawer and card follow.
        if (e.PropertyName is "" or nameof(CustomersViewModel.IsHistoryOpen))
        {
            EnsureHistoryView();
        }

        // Back on the list from an account or a history, the keyboard returns to the row that
        // opened it, or to the find box, so the page's keys answer again.
        if (e.PropertyName is nameof(CustomersViewModel.IsListOpen) && model.IsListOpen)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (opener is null || !ResultsTable.FocusItem(opener)) SearchBox.FocusInput();
                opener = null;
            },
            DispatcherPriority.Background);
        }

        // An account shown, from a row or as its history closes back onto it, takes the keyboard, so
        // Escape goes back to the list.
        if (e.PropertyName is nameof(CustomersViewModel.IsAccountOpen) && model.IsAccountOpen && !model.IsHistoryOpen)
        {
            Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Background);
        }

        if (e.PropertyName is "" or nameof(CustomersViewModel.IsFormShowing))
        {
            // Posted so the name field is focused after the drawer has finished changing mode; it
            // is taken only when the drawer is fully revealed.
            Dispatcher.UIThread.Post(() =>
            {
                if (model.Form.DrawerMode is DrawerMode.FullyRevealed)
                {
                    CustomerName.FocusInput();
                }
                // A closed drawer hands the keyboard back to the find box, so the page's keys answer.
                else if (!model.IsFormShowing && !IsKeyboardFocusWithin)
                {
                    SearchBox.FocusInput();
                }
            },
            DispatcherPriority.Background);
        }
    }

    private void OnBeginCreate(object? sender, RoutedEventArgs e) => model.BeginCreate();

    private void OnMoreDetails(object? sender, RoutedEventArgs e) => model.RevealMoreDetails();

    private void OnCloseForm(object? sender, RoutedEventArgs e) => model.RequestCloseForm();

    private void OnSave(object? sender, RoutedEventArgs e) => Observe(model.SaveAsync());

    // ----- the drawer's two deliberate acts over the grounded duplicate ---

    /// <summary>Save anyway: the armed dialog answer, not another scan.</summary>
    private void OnSaveAnyway(object? sender, RoutedEventArgs e) => Observe(model.SaveAnywayAsync());

    /// <summary>The dialog's second button: open the duplicate for edit.</summary>
    private void OnOpenDuplicate(object? sender, RoutedEventArgs e) => Observe(model.OpenDuplicateAsync());

    private void OnGenerateCode(object? sender, RoutedEventArgs e) => Observe(model.GenerateCodeAsync());

    private void OnReveal(object? sender, RoutedEventArgs e) => Observe(model.RevealPersonalDataAsync());

    private void OnArchive(object? sender, RoutedEventArgs e) => Observe(model.ArchiveAsync());

    private void OnRetry(object? sender, RoutedEventArgs e) => Observe(model.LoadAsync());

    private void OnCancelRead(object? sender, RoutedEventArgs e) => model.CancelRead();

    private void OnDismiss(object? sender, RoutedEventArgs e) => model.Dismiss();

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        if (model.Confirm.Prompt is { } prompt)
        {
            Observe(prompt.ConfirmAsync());
        }
    }

    private void OnCancelConfirmation(object? sender, RoutedEventArgs e) => model.Dismiss();

    // ----- the late scope: the customer-drawn history ----------------------

    /// <summary>The drawer's way into the customer's history.</summary>
    private void OnSeeHistory(object? sender, RoutedEventArgs e) => model.SeeHistoryFromDrawer();

    /// <summary>
    /// Builds the history over its late scope (the first time it is wanted) and
    /// presents it: over an open history, painted on top of the register;
    /// <c>historyView is null</c> until then, and the model's visibility writes
    /// only `IsVisible`.
    /// </summary>
    private void EnsureHistoryView()
    {
        // The history view is built only once, on the first time the history is open and the model
        // has one; after that only its visibility changes.
        if (model.IsHistoryOpen && model.History is { } history && historyView is null)
        {
            // Hidden until the swap reveals it, so it is added clean before it
            // is shown.
            historyView = new CustomerHistoryView(history) { IsVisible = false };
            // Added after the fixed children of PageGrid, so it is drawn over them while visible.
            PageGrid.Children.Add(historyView);
        }

        if (historyView is not null)
        {
            // Read before IsVisible is written; afterwards the two would always agree and the
            // focus step would never run.
            var justOpened = model.IsHistoryOpen && !historyView.IsVisible;
            historyView.IsVisible = model.IsHistoryOpen;
            if (justOpened)
            {
                historyView.FocusWhenReady();
            }
        }
    }

    /// <summary>An opener's presentation, bound to its model's own flag.</summary>
    private static Control Shown(Control panel)
    {
        panel.Bind(
            IsVisibleProperty,
            new ReflectionBinding(nameof(ReceiveMoneyViewModel.IsOpen)));
        return panel;
    }

    /// <summary>
    /// The customer's balance: amount plus the Dr/Cr direction word (never a sign,
    /// never a color alone); a zero balance carries neither.
    /// </summary>
    private static BrarivanTableColumn BalanceColumn()
    {
        var column = new BrarivanTableColumn
        {
            Width = new GridLength(200),
            Kind = TableCellKind.Numeric,
            IsSortable = true,
            SortMemberPath = nameof(CustomerRowViewModel.Balance),
        };
        column.CellTemplate = new FuncDataTemplate<CustomerRowViewModel>(
            (row, _) => row is null ? null : new BalanceText
            {
                Text = row.Balance,
                Direction = row.Direction,
                VerticalAlignment = VerticalAlignment.Center,
            });
        // The header is bound rather than set, so it follows CustomersViewModel.ColumnBalance on
        // the page's DataContext.
        column.Bind(BrarivanTableColumn.HeaderProperty, new ReflectionBinding(nameof(CustomersViewModel.ColumnBalance)));
        return column;
    }

    /// <summary>
    /// Time day-first (<c>last_entry</c>): a date and a clock time from the
    /// summary query, or a blank for a customer with no transaction.
    /// </summary>
    private static BrarivanTableColumn LastEntryColumn()
    {
        var column = new BrarivanTableColumn
        {
            Width = new GridLength(1, GridUnitType.Star),
            Kind = TableCellKind.Text,
        };
        column.CellTemplate = new FuncDataTemplate<CustomerRowViewModel>(
            (row, _) => row is null ? null : new StampText
            {
                Stamp = row.LastEntry,
                Classes = { "sellytable-text" },
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            });
        column.Bind(BrarivanTableColumn.HeaderProperty,
            new ReflectionBinding(nameof(CustomersViewModel.ColumnLastEntry)));
        return column;
    }
}
