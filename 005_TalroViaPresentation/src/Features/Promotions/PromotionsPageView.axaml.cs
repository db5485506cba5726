// The screen's code-behind: loading on entry, keys and button handlers; no rules.

using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public sealed partial class PromotionsPageView : UserControl
{
    private readonly PromotionsPageViewModel model;
    private bool attached;

    /// <summary>
    /// This constructor uses a fresh model and the XAML icon kit.
    /// </summary>
    [RequiresUnreferencedCode("Calls Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(Object)")]
    public PromotionsPageView()
        : this(new PromotionsPageViewModel(), new XamlIconKit())
    {
    }

    public PromotionsPageView(PromotionsPageViewModel model, IIconKit iconKit)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        // All five notices share the one icon kit passed in, which is never replaced after
        // construction.
        ListRefusal.Icon = iconKit;
        ConditionsNotice.Icon = iconKit;
        ClashNotice.Icon = iconKit;
        ReviewNoProductsNotice.Icon = iconKit;
        LockedNotice.Icon = iconKit;
        AttachedToVisualTree += (_, _) =>
        {
            // The attach event can fire again when the view is re-added to the tree, so this flag
            // limits the initial load to the first attach only.
            if (attached) return;
            attached = true;
            // The view does not await the load; it passes the task to Observe so it runs without
            // blocking the attach event.
            PromotionsPageViewModel.Observe(model.LoadAsync());
        };
        // A detach without a re-attach in the same pass disposes the model. The view holds no other
        // reference to it, so it is not rebuilt on a later attach.
        DetachedFromVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => { if (!this.IsAttachedToVisualTree()) model.Dispose(); });
    }

    private void OnRowInvoked(object sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Only rows that hold a PromotionListItem open. Any other item is ignored.
        if (e.Item is PromotionListItem item) PromotionsPageViewModel.Observe(model.OpenRowAsync(item));
    }

    private void OnNew(object sender, RoutedEventArgs e) => model.StartNew();

    private void OnSearchCommitted(object sender, RoutedEventArgs e) => PromotionsPageViewModel.Observe(model.SearchAsync());

    private void OnLeaveFlow(object sender, RoutedEventArgs e) => model.RequestLeaveFlow();

    private void OnFinderCommitted(object sender, RoutedEventArgs e) => PromotionsPageViewModel.Observe(model.CommitFinderAsync());

    private void OnRemoveProduct(object? sender, RoutedEventArgs e)
    {
        // Each remove button carries its product id in Tag. A press whose Tag is not a Guid is
        // ignored and keeps bubbling.
        if (sender is Control control && control.Tag is Guid id)
        {
            // Stop the press from reaching the row elsewhere on the screen.
            e.Handled = true;
            model.Remove(id);
        }
    }

    private void OnSaveDraft(object sender, RoutedEventArgs e) => PromotionsPageViewModel.Observe(model.SaveDraftAsync());

    private void OnActivate(object sender, RoutedEventArgs e) => PromotionsPageViewModel.Observe(model.ActivateAsync());

    private void OnDetailBack(object sender, RoutedEventArgs e) => model.BackToList();

    private void OnEdit(object sender, RoutedEventArgs e) => PromotionsPageViewModel.Observe(model.EditAsync());

    private void OnDuplicate(object sender, RoutedEventArgs e) => PromotionsPageViewModel.Observe(model.DuplicateThisAsync());

    private void OnPrintLabels(object sender, RoutedEventArgs e) => model.PrintLabels();

    private void OnStop(object sender, RoutedEventArgs e) => model.RequestStop();

    private void OnDismissDialog(object sender, RoutedEventArgs e)
    {
        // Only one dialog closes per press, checked in this order: the leave question first, then
        // add-all, then stop.
        if (model.LeaveQuestion.IsOpen) model.LeaveQuestion.Dismiss();
        else if (model.IsAddAllOpen) model.CloseAddAll();
        else if (model.IsStopOpen) model.CloseStop();
    }

    // The advance key moves to the next step or saves; never while a dialog or
    // the list or the detail is showing.
    private void OnAdvanceKeyDown(object sender, KeyEventArgs e)
    {
        // This handler and OnKeyDown can both see the advance key. Checking Handled means only the
        // first to match acts.
        if (e.Handled || model.IsAnyDialogOpen || model.IsList || model.IsDetail) return;
        if (!model.PageKeys.Matches(SalesCommand.AddLine, e)) return;
        e.Handled = true;
        AdvanceOrActivate();
    }

    // On the review step the same action activates the promotion.
    private void AdvanceOrActivate()
    {
        if (model.ShowReview) PromotionsPageViewModel.Observe(model.ActivateAsync());
        else model.Wizard.Next();
    }

    // One handler for the whole surface. While a dialog is open the keys are
    // left to the dialog.
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || model.IsAnyDialogOpen) return;

        if (model.IsList)
        {
            // The new key does nothing when starting a new promotion is not allowed, and the press
            // stays unhandled.
            if (model.PageKeys.Matches(SalesCommand.NewSale, e) && model.CanStartNew)
            {
                e.Handled = true;
                model.StartNew();
            }
            else if (model.PageKeys.Matches(SalesCommand.PageFind, e))
            {
                e.Handled = true;
                Search.FocusInput();
            }
            return;
        }

        if (model.IsDetail)
        {
            if (model.PageKeys.Matches(SalesCommand.PagePrint, e) && model.CanPrintLabels)
            {
                e.Handled = true;
                model.PrintLabels();
            }
            else if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Return)
            {
                e.Handled = true;
                model.BackToList();
            }
            return;
        }

        // The search key focuses the products step's find box.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.ShowProducts)
        {
            e.Handled = true;
            FinderBox.FocusInput();
            return;
        }
        if (model.PageKeys.Matches(SalesCommand.AddLine, e))
        {
            e.Handled = true;
            // On the last step the same key saves, like the button.
            AdvanceOrActivate();
            return;
        }
        // The shared partial-redeem key is reused here to save a draft, but only on the review
        // step and only when a draft can be saved.
        if (model.PageKeys.Matches(SalesCommand.PartialRedeemToggle, e) && model.ShowReview && model.CanSaveDraft)
        {
            e.Handled = true;
            PromotionsPageViewModel.Observe(model.SaveDraftAsync());
        }
        else if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Return)
        {
            // Plain Enter asks whether to leave the flow.
            e.Handled = true;
            model.RequestLeaveFlow();
        }
    }
}
