/*
 * Code-behind for a catalogue page that sends layout refreshes and pointer input to a
 * CatalogPageViewModel taken from DataContext. Outside headless mode, bounds and ProductFlowHost
 * size changes go through BalancedInvalidate to AdaptiveLayoutObserver.Emit. Grip handlers run a
 * drag: press begins it and captures the pointer, move updates it, release finishes it, and
 * capture loss cancels it.
 */
namespace TalroVia.Presentation.Views;

using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Input;
using TalroVia.Presentation.ViewModels;

public sealed partial class ProductPageView : UserControl
{
    /// <summary>
    /// Null means no bounds handler is registered, which lets SubscribeBounds register again after
    /// a detach.
    /// </summary>
    private IDisposable? _boundsSubscription;

    public ProductPageView()
    {
        InitializeComponent();

        if (!LayeredDeviceAdapterFactory.IsHeadless)
        {
            SubscribeBounds();
            // Registers again on reattach, because detaching disposes and clears the subscription.
            AttachedToVisualTree += (_, __) => SubscribeBounds();
            DetachedFromVisualTree += (_, __) =>
            {
                _boundsSubscription?.Dispose();
                _boundsSubscription = null;
            };
            ProductFlowHost.SizeChanged += (_, __) =>
                DispatcherDecisions.BalancedInvalidate(this, () =>
                    AdaptiveLayoutObserver.Emit(this));
        }

        ViewportProvider.Attach(this);
    }

    private void SubscribeBounds()
    {
        // The ??= keeps a single registration, so the constructor call and the attach call do not
        // stack handlers.
        _boundsSubscription ??= BoundsProperty.Changed.AddClassHandler<UserControl>((_, __) =>
            DispatcherDecisions.BalancedInvalidate(this, () =>
            {
                AdaptiveLayoutObserver.Emit(this);
                Core.Freeze.FreezeCoordinator.Shared.ReevaluateNow();
            }));
    }

    private void OnCloseFilterTapped(object? sender, TappedEventArgs e) =>
        DataContext.As<CatalogPageViewModel>()?.HideFilterDrawer();

    private void OnCategoryLayoutTapped(object? sender, TappedEventArgs e) =>
        DataContext.As<CatalogPageViewModel>()?.CycleCategoryLayout();

    private void OnFilterOverlayTapped(object? sender, TappedEventArgs e)
    {
        DataContext.As<CatalogPageViewModel>()?.HideFilterDrawer();
    }

    private void OnGripModeTapped(object? sender, TappedEventArgs e) =>
        DataContext.As<CatalogPageViewModel>()?.ToggleGripDragMode();

    private void OnGripPressed(object? sender, PointerPressedEventArgs e)
    {
        var vm = DataContext.As<CatalogPageViewModel>();
        if (vm is null) return;
        // Returns without setting Handled, so the press still reaches other handlers when no drag
        // can start.
        if (!vm.CanBeginGripDrag) return;
        vm.BeginGripDrag();
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnGripMoved(object? sender, PointerEventArgs e) => DataContext.As<CatalogPageViewModel>()?.GripDragMove();

    private void OnGripReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Pointer.Capture(null);
        DataContext.As<CatalogPageViewModel>()?.FinishGripDrag();
    }

    /// <summary>
    /// A lost capture cancels the drag instead of finishing it.
    /// </summary>
    private void OnGripCaptureLost(object? sender, PointerCaptureLostEventArgs e) =>
        DataContext.As<CatalogPageViewModel>()?.CancelGripDrag();
}
