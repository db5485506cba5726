using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Promotions;

// The whole feature on one page: the promotion list with its status filter, the New
// button, the three screens (list/flow/detail) and the consequence dialogs.

[EditionFeature(Feature.Promotions)]
public sealed partial class PromotionsPageView : UserControl
{
    private readonly PromotionsPageViewModel model;
    private bool attached;

    public PromotionsPageView(PromotionsPageViewModel model)
    {
        // The page cannot work without a model, so a null one fails here rather than inside the
        // later handlers.
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();

        this.model = model;
        DataContext = model;

        // An invoked row opens that promotion.
        PromotionsTable.ItemInvoked += (_, e) =>
        {
            // Handlers return void, so the task is handed to Observe instead of being awaited.
            if (e.Item is PromotionListItem row) PromotionsPageViewModel.Observe(model.OpenRowAsync(row));
        };

        // The screen-level gestures are caught on the way down; the advance gesture on the way up.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnAdvanceKeyDown, RoutingStrategies.Bubble);

        // Loads once, the first time the page is on screen.
        AttachedToVisualTree += (_, _) =>
        {
            // Loading happens only on the first attach, so later attaches do not reload.
            if (attached) return;
            attached = true;
            PromotionsPageViewModel.Observe(model.LoadAsync());
        };

        // Leaving the page, without a re-attach in the same pass, disposes the model.
        DetachedFromVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => { if (!this.IsAttachedToVisualTree()) model.Dispose(); });
    }

    private void OnNew(object sender, RoutedEventArgs e) => model.StartNew();

    private void OnSearchCommitted(object sender, RoutedEventArgs e)
        => PromotionsPageViewModel.Observe(model.SearchAsync());

    private void OnLeaveFlow(object sender, RoutedEventArgs e) => model.RequestLeaveFlow();

    private void OnFinderCommitted(object sender, RoutedEventArgs e)
        => PromotionsPageViewModel.Observe(model.CommitFinderAsync());

    private void OnClearStock(object sender, RoutedEventArgs e) => model.SelectedStock = null;

    private void OnRemoveProduct(object? sender, RoutedEventArgs e)
    {
        // The product id comes from the button's Tag. Marking the event handled keeps the click
        // from travelling further up the tree.
        if (sender is Control control && control.Tag is Guid id)
        {
            e.Handled = true;
            model.Remove(id);
        }
    }

    private void OnSaveDraft(object sender, RoutedEventArgs e)
        => PromotionsPageViewModel.Observe(model.SaveDraftAsync());

    private void OnActivate(object sender, RoutedEventArgs e)
        => PromotionsPageViewModel.Observe(model.ActivateAsync());

    private void OnDetailBack(object sender, RoutedEventArgs e) => model.BackToList();

    private void OnEdit(object sender, RoutedEventArgs e)
        => PromotionsPageViewModel.Observe(model.EditAsync());

    private void OnDuplicate(object sender, RoutedEventArgs e)
        => PromotionsPageViewModel.Observe(model.DuplicateThisAsync());

    private void OnPrintLabels(object sender, RoutedEventArgs e) => model.PrintLabels();

    private void OnStop(object sender, RoutedEventArgs e) => model.RequestStop();

    private void OnDismissDialog(object sender, RoutedEventArgs e)
    {
        // Closes whichever dialog is open.
        if (model.LeaveQuestion.IsOpen)
        {
            model.LeaveQuestion.Dismiss();
            return;
        }

        if (model.IsAddAllOpen)
        {
            model.CloseAddAll();
            return;
        }

        if (model.IsStopOpen)
        {
            model.CloseStop();
        }
    }

    // The advance gesture as it bubbles up in the flow: on Review it activates the
    // promotion, elsewhere it moves to the next step.
    private void OnAdvanceKeyDown(object? sender, KeyEventArgs e)
    {
        // The advance gesture only applies in the flow, with no dialog open and no earlier handler
        // having consumed it.
        if (e.Handled || model.IsAnyDialogOpen || model.IsList || model.IsDetail) return;
        if (!model.PageKeys.Matches(SalesCommand.PageSaveAndAdd, e)) return;

        e.Handled = true;
        AdvanceOrActivate();
    }

    private void AdvanceOrActivate()
    {
        if (model.ShowReview) PromotionsPageViewModel.Observe(model.ActivateAsync());
        else model.Wizard.Next();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While a dialog is open, every key is left to the dialog.
        if (e.Handled || model.IsAnyDialogOpen) return;

        if (model.IsList)
        {
            // The new gesture starts a promotion; the search gesture moves to the search field.
            if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.CanStartNew)
            {
                e.Handled = true;
                model.StartNew();
            }
            else if (model.PageKeys.Matches(SalesCommand.PageFind, e))
            {
                e.Handled = true;
                Search.FocusInput();
            }
            // Returning here keeps the flow gestures from firing on the list.
            return;
        }

        if (model.IsDetail)
        {
            // The labels gesture prints the promotion's labels; Escape backs out.
            if (model.PageKeys.Matches(SalesCommand.PagePrint, e)
                && model.CanPrintLabels)
            {
                e.Handled = true;
                model.PrintLabels();
            }
            else if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape)
            {
                e.Handled = true;
                model.BackToList();
            }
            return;
        }

        // In the flow, the search gesture focuses the product finder, and only while the products
        // step is shown.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.ShowProducts)
        {
            e.Handled = true;
            FinderBox.FocusInput();
            return;
        }

        // Saving a draft by key only works on Review. Otherwise the key falls through to the
        // Escape check.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e)
            && model.ShowReview && model.CanSaveDraft)
        {
            e.Handled = true;
            PromotionsPageViewModel.Observe(model.SaveDraftAsync());
            return;
        }

        // Escape in the flow asks to leave it.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape)
        {
            e.Handled = true;
            model.RequestLeaveFlow();
        }
    }
}
