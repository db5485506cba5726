/*
 * Presents a dialog and an optional secondary panel over the layer's content, and keeps a stack of
 * open containers in step with IsDialogOpen, IsSecondaryPanelOpen and DialogPlacement.
 * Property-change class handlers lead into Reconcile. Reconcile compares the wanted state with
 * what is open, leaves or enters containers, switches the focus trap and queues focus moves.
 * Showing and hiding the dialog goes through ModalPresence, which reports back into
 * IsDialogPresented and the :shown pseudo-class. The control that had focus before the dialog
 * opened, and the one before the panel opened, are remembered and given focus back on close.
 */
using System.Linq;
using TalroVia.Presentation.Containers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

public sealed partial class ModalLayer : ContentControl
{
    public static readonly StyledProperty<object?> DialogProperty =
        AvaloniaProperty.Register<ModalLayer, object?>(nameof(Dialog));

    public static readonly StyledProperty<bool> IsDialogOpenProperty =
        AvaloniaProperty.Register<ModalLayer, bool>(nameof(IsDialogOpen));

    /// <summary>
    /// The default of 640 matches the starting value of secondaryPanelMaxWidth, so the derived
    /// panel width is right before this property is ever changed.
    /// </summary>
    public static readonly StyledProperty<double> DialogMaxWidthProperty =
        AvaloniaProperty.Register<ModalLayer, double>(nameof(DialogMaxWidth), 640d);

    public static readonly StyledProperty<double> DialogMinWidthProperty =
        AvaloniaProperty.Register<ModalLayer, double>(nameof(DialogMinWidth), 0d);

    /// <summary>
    /// Read-only. It is DialogMinWidth clamped to the layer's width, recomputed when Bounds or
    /// either width property changes.
    /// </summary>
    public static readonly DirectProperty<ModalLayer, double> DialogEffectiveMinWidthProperty =
        AvaloniaProperty.RegisterDirect<ModalLayer, double>(
            nameof(DialogEffectiveMinWidth),
            layer => layer.dialogEffectiveMinWidth);

    public static readonly StyledProperty<ModalDialogPlacement> DialogPlacementProperty =
        AvaloniaProperty.Register<ModalLayer, ModalDialogPlacement>(
            nameof(DialogPlacement),
            ModalDialogPlacement.Centre);

    public static readonly StyledProperty<string?> DialogAccessibleNameProperty =
        AvaloniaProperty.Register<ModalLayer, string?>(nameof(DialogAccessibleName));

    public static readonly StyledProperty<bool> DialogFillsCardProperty =
        AvaloniaProperty.Register<ModalLayer, bool>(nameof(DialogFillsCard));

    public static readonly StyledProperty<object?> SecondaryPanelProperty =
        AvaloniaProperty.Register<ModalLayer, object?>(nameof(SecondaryPanel));

    public static readonly StyledProperty<bool> IsSecondaryPanelOpenProperty =
        AvaloniaProperty.Register<ModalLayer, bool>(nameof(IsSecondaryPanelOpen));

    public static readonly StyledProperty<string?> SecondaryPanelAccessibleNameProperty =
        AvaloniaProperty.Register<ModalLayer, string?>(nameof(SecondaryPanelAccessibleName));

    /// <summary>
    /// Written only through the ModalPresence callback, not directly from IsDialogOpen.
    /// </summary>
    public static readonly DirectProperty<ModalLayer, bool> IsDialogPresentedProperty =
        AvaloniaProperty.RegisterDirect<ModalLayer, bool>(
            nameof(IsDialogPresented),
            layer => layer.isDialogPresented);

    /// <summary>
    /// True only while the panel has been admitted as a container. IsSecondaryPanelOpen alone does
    /// not make it true.
    /// </summary>
    public static readonly DirectProperty<ModalLayer, bool> IsSecondaryPanelShowingProperty =
        AvaloniaProperty.RegisterDirect<ModalLayer, bool>(
            nameof(IsSecondaryPanelShowing),
            layer => layer.isSecondaryPanelShowing);

    public static readonly DirectProperty<ModalLayer, double> SecondaryPanelMaxWidthProperty =
        AvaloniaProperty.RegisterDirect<ModalLayer, double>(
            nameof(SecondaryPanelMaxWidth),
            layer => layer.secondaryPanelMaxWidth);

    public static readonly DirectProperty<ModalLayer, double> SecondaryPanelMinWidthProperty =
        AvaloniaProperty.RegisterDirect<ModalLayer, double>(
            nameof(SecondaryPanelMinWidth),
            layer => layer.secondaryPanelMinWidth);

    public static readonly RoutedEvent<RoutedEventArgs> DismissRequestedEvent =
        RoutedEvent.Register<ModalLayer, RoutedEventArgs>(nameof(DismissRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> SecondaryPanelDismissRequestedEvent =
        RoutedEvent.Register<ModalLayer, RoutedEventArgs>(nameof(SecondaryPanelDismissRequested), RoutingStrategies.Bubble);

    /// <summary>
    /// Handles the dialog's show and hide sequence. Its two callbacks are the only writers of
    /// IsDialogPresented and the :shown pseudo-class.
    /// </summary>
    private readonly ModalPresence presence;

    private bool isDialogPresented;
    private bool isSecondaryPanelShowing;
    private double secondaryPanelMinWidth;
    private double dialogEffectiveMinWidth;
    /// <summary>
    /// Captured in OnDialogOpenChanged before Reconcile queues any focus move, so it holds the
    /// control that had focus outside the dialog.
    /// </summary>
    private Control? openedFrom;
    /// <summary>
    /// Captured when the panel is wanted but not yet showing. It is dropped if admission is refused
    /// or the whole dialog closes, since focus then returns to openedFrom.
    /// </summary>
    private Control? panelOpenedFrom;

    static ModalLayer()
    {
        // Every state change goes through these class handlers. Bounds is watched so the effective
        // minimum width follows the layer's size.
        IsDialogOpenProperty.Changed.AddClassHandler<ModalLayer>((layer, args) => layer.OnDialogOpenChanged(args));
        IsSecondaryPanelOpenProperty.Changed.AddClassHandler<ModalLayer>((layer, _) => layer.Reconcile());
        DialogPlacementProperty.Changed.AddClassHandler<ModalLayer>((layer, _) => layer.OnPlacementChanged());
        DialogMaxWidthProperty.Changed.AddClassHandler<ModalLayer>((layer, _) => layer.RecomputeSecondaryWidths());
        DialogMinWidthProperty.Changed.AddClassHandler<ModalLayer>((layer, _) => layer.RecomputeSecondaryWidths());
        BoundsProperty.Changed.AddClassHandler<ModalLayer>((layer, _) => layer.RecomputeEffectiveMinWidth());
    }

    public ModalLayer()
    {
        presence = new ModalPresence(
            presented => IsDialogPresented = presented,
            shown => PseudoClasses.Set(":shown", shown));
    }

    public object? Dialog
    {
        get => GetValue(DialogProperty);
        set => SetValue(DialogProperty, value);
    }

    public bool IsDialogOpen
    {
        get => GetValue(IsDialogOpenProperty);
        set => SetValue(IsDialogOpenProperty, value);
    }

    public double DialogMaxWidth
    {
        get => GetValue(DialogMaxWidthProperty);
        set => SetValue(DialogMaxWidthProperty, value);
    }

    public double DialogMinWidth
    {
        get => GetValue(DialogMinWidthProperty);
        set => SetValue(DialogMinWidthProperty, value);
    }

    public ModalDialogPlacement DialogPlacement
    {
        get => GetValue(DialogPlacementProperty);
        set => SetValue(DialogPlacementProperty, value);
    }

    public bool DialogFillsCard
    {
        get => GetValue(DialogFillsCardProperty);
        set => SetValue(DialogFillsCardProperty, value);
    }

    public string? DialogAccessibleName
    {
        get => GetValue(DialogAccessibleNameProperty);
        set => SetValue(DialogAccessibleNameProperty, value);
    }

    public object? SecondaryPanel
    {
        get => GetValue(SecondaryPanelProperty);
        set => SetValue(SecondaryPanelProperty, value);
    }

    public bool IsSecondaryPanelOpen
    {
        get => GetValue(IsSecondaryPanelOpenProperty);
        set => SetValue(IsSecondaryPanelOpenProperty, value);
    }

    public string? SecondaryPanelAccessibleName
    {
        get => GetValue(SecondaryPanelAccessibleNameProperty);
        set => SetValue(SecondaryPanelAccessibleNameProperty, value);
    }

    public bool IsDialogPresented
    {
        get => isDialogPresented;
        private set => SetAndRaise(IsDialogPresentedProperty, ref isDialogPresented, value);
    }

    public bool IsSecondaryPanelShowing
    {
        get => isSecondaryPanelShowing;
        private set => SetAndRaise(IsSecondaryPanelShowingProperty, ref isSecondaryPanelShowing, value);
    }

    public double DialogEffectiveMinWidth
    {
        get => dialogEffectiveMinWidth;
        private set => SetAndRaise(DialogEffectiveMinWidthProperty, ref dialogEffectiveMinWidth, value);
    }

    private double secondaryPanelMaxWidth = ContainerGeometry.SecondPanelWidthFrom(640d);

    public double SecondaryPanelMaxWidth
    {
        get => secondaryPanelMaxWidth;
        private set => SetAndRaise(SecondaryPanelMaxWidthProperty, ref secondaryPanelMaxWidth, value);
    }

    public double SecondaryPanelMinWidth
    {
        get => secondaryPanelMinWidth;
        private set => SetAndRaise(SecondaryPanelMinWidthProperty, ref secondaryPanelMinWidth, value);
    }

    public event EventHandler<RoutedEventArgs>? DismissRequested
    {
        add => AddHandler(DismissRequestedEvent, value);
        remove => RemoveHandler(DismissRequestedEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? SecondaryPanelDismissRequested
    {
        add => AddHandler(SecondaryPanelDismissRequestedEvent, value);
        remove => RemoveHandler(SecondaryPanelDismissRequestedEvent, value);
    }

    private void OnDialogOpenChanged(AvaloniaPropertyChangedEventArgs args)
    {
        if (args.NewValue is not bool isOpen)
        {
            return;
        }

        // Animation is passed as off when the reduced-motion preference is set.
        presence.Update(isOpen, !TalroVia.Presentation.Theme.ReducedMotion.IsPreferred);
        if (isOpen)
        {
            openedFrom = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        }

        Reconcile();
    }

    private readonly OpenContainers containers = new();

    /// <summary>
    /// Counts containers this layer has entered and not yet left. Reconcile admits the panel only
    /// when this is 1, so only on top of the dialog.
    /// </summary>
    public int OpenContainerDepth => containers.Depth;

    /// <summary>
    /// InlineEnd placement makes the dialog itself a side-panel container. Every other placement
    /// makes it a dialog container.
    /// </summary>
    public ContainerTier PrimaryTier =>
        DialogPlacement == ModalDialogPlacement.InlineEnd ? ContainerTier.SidePanel : ContainerTier.Dialog;

    private void Reconcile()
    {
        var dialogOpen = IsDialogOpen;
        // The panel is wanted only while the dialog is open, so closing the dialog also takes the
        // panel down.
        var wantPanel = dialogOpen && IsSecondaryPanelOpen;
        var haveDialog = containers.Depth > 0;
        // haveDialog and haveSecond describe the state before this pass, and the steps below
        // compare them with the wanted state.
        var haveSecond = IsSecondaryPanelShowing;

        if (!haveSecond && wantPanel)
        {
            panelOpenedFrom = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        }

        // Leave takes no argument, and the panel was entered after the dialog, so the panel is
        // left first.
        if (haveSecond && !wantPanel)
        {
            containers.Leave();
            IsSecondaryPanelShowing = false;
        }

        if (haveDialog && !dialogOpen)
        {
            containers.Leave();
        }
        else if (!haveDialog && dialogOpen)
        {
            containers.Enter(PrimaryTier);
        }

        // Requires the container stack to hold the dialog alone. At any other depth the panel is
        // not entered this pass.
        if (!haveSecond && wantPanel && containers.Depth == 1)
        {
            IsSecondaryPanelShowing =
                containers.Enter(ContainerTier.SidePanel) == ContainerAdmission.Admitted;
        }

        // A refused admission leaves the panel hidden, so the opener captured above is dropped.
        if (!haveSecond && wantPanel && !IsSecondaryPanelShowing)
        {
            panelOpenedFrom = null;
        }

        FocusTrap.SetIsActive(this, dialogOpen);

        // Closing the dialog ends the pass. Only the dialog's opener is restored, and no panel
        // focus move is queued even if the panel was also just taken down.
        if (haveDialog && !dialogOpen)
        {
            panelOpenedFrom = null;
            Dispatcher.UIThread.Post(RestoreFocusToOpener, DispatcherPriority.Loaded);
            return;
        }

        if (!haveDialog && dialogOpen)
        {
            Dispatcher.UIThread.Post(FocusFirstControlInDialog, DispatcherPriority.Loaded);
        }

        // When the dialog and panel open in one pass, both moves are queued at the same priority
        // and the panel's is queued second, so the panel ends up focused.
        if (!haveSecond && IsSecondaryPanelShowing)
        {
            Dispatcher.UIThread.Post(FocusFirstControlInSecondaryPanel, DispatcherPriority.Loaded);
        }
        else if (haveSecond && !IsSecondaryPanelShowing)
        {
            // If the panel closed while the dialog stays open, focus returns to the control that
            // had it before the panel opened.
            Dispatcher.UIThread.Post(RestoreFocusToPanelOpener, DispatcherPriority.Loaded);
        }
    }

    private void OnPlacementChanged()
    {
        if (containers.Depth == 0)
        {
            return;
        }

        // Empties the stack so the dialog can be entered again under the tier that matches the new
        // placement.
        while (containers.Leave() is not null)
        {
        }

        var wasPanelShowing = IsSecondaryPanelShowing;
        var panelOpener = panelOpenedFrom;
        // Clearing this makes Reconcile treat the dialog and panel as unopened, so it re-enters
        // both and queues focus moves into each again.
        IsSecondaryPanelShowing = false;
        Reconcile();
        // Reconcile just captured the currently focused control as the panel's opener. The opener
        // saved beforehand is put back, so closing the panel still returns focus outside it.
        if (wasPanelShowing && IsSecondaryPanelShowing)
        {
            panelOpenedFrom = panelOpener;
        }
    }

    private void RecomputeSecondaryWidths()
    {
        SecondaryPanelMaxWidth = ContainerGeometry.SecondPanelWidthFrom(DialogMaxWidth);
        SecondaryPanelMinWidth = ContainerGeometry.SecondPanelWidthFrom(DialogMinWidth);
        RecomputeEffectiveMinWidth();
    }

    private void RecomputeEffectiveMinWidth()
    {
        var available = Bounds.Width;
        // Leaves 48 units of room beside the dialog. Example: width 300 with DialogMinWidth 320
        // gives min(320, 252) = 252, and width 30 gives 0. Before layout, at width 0, the
        // unclamped 320 is used.
        DialogEffectiveMinWidth = available > 0
            ? Math.Min(DialogMinWidth, Math.Max(0, available - 48))
            : DialogMinWidth;
    }

    private void RestoreFocusToOpener()
    {
        var target = openedFrom;
        openedFrom = null;
        Restore(target);
    }

    // Puts the keyboard back where it was before the dialog opened, when that control is still on screen.
    private static void Restore(Control? target)
    {
        if (target is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } && target.IsAttachedToVisualTree())
        {
            target.Focus();
        }
    }

    // Gives the keyboard to the first control inside the named presenter that can take it.
    private void FocusFirstControlIn(string partName)
    {
        // Takes the first control with that Name in the layer's visual tree. If none is found yet,
        // nothing is focused.
        var presenter = this.GetVisualDescendants().OfType<Control>().FirstOrDefault(control => control.Name == partName);
        var first = presenter?.GetVisualDescendants().OfType<Avalonia.Input.InputElement>()
            .FirstOrDefault(element => element is { Focusable: true, IsEffectivelyVisible: true, IsEffectivelyEnabled: true });
        first?.Focus();
    }

    private void RestoreFocusToPanelOpener()
    {
        var target = panelOpenedFrom;
        panelOpenedFrom = null;
        Restore(target);
    }

    private void FocusFirstControlInDialog()
    {
        if (!IsDialogOpen)
        {
            return;
        }

        FocusFirstControlIn("PART_DialogPresenter");
    }

    private void FocusFirstControlInSecondaryPanel()
    {
        if (!IsSecondaryPanelShowing)
        {
            return;
        }

        FocusFirstControlIn("PART_SecondaryPresenter");
    }

    public void LayOutDialogUnseen(Size area)
    {
        // Runs only while the dialog is neither open nor presented, so it never touches a visible
        // dialog.
        if (IsDialogOpen || IsDialogPresented)
        {
            return;
        }

        var scrim = this.GetVisualDescendants().OfType<Border>().FirstOrDefault(each => each.Name is "PART_Scrim");
        if (scrim is null)
        {
            return;
        }

        // The scrim is forced visible so Measure and Arrange work on its content. The finally
        // block sets it back, even if layout throws, to IsDialogPresented, which the guard above
        // showed is false.
        scrim.SetCurrentValue(IsVisibleProperty, true);
        try
        {
            scrim.Measure(area);
            scrim.Arrange(new Rect(area));
        }
        finally
        {
            scrim.SetCurrentValue(IsVisibleProperty, IsDialogPresented);
        }
    }
}
