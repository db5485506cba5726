/*
 * Stacks modal surfaces over the host's content and marks one of them, the open surface with the
 * highest Rank, as topmost. Adding or removing surfaces, or changing a surface's IsOpen or Rank,
 * runs Reconcile. Reconcile picks that surface, updates IsTopmost, TopmostSurface and
 * IsAnySurfaceOpen, switches the focus trap and queues a focus move. A tunnelling key handler lets
 * the topmost surface dismiss on Escape or run its own shortcuts, unless an open picker,
 * drop-down, calendar or Enter-claiming control needs the key.
 */
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

public partial class ModalHost : ContentControl
{
    /// <summary>
    /// The list object itself never changes, so this property has only a getter. Callers add and
    /// remove surfaces in it, and each change re-runs Reconcile through the constructor's
    /// CollectionChanged handler.
    /// </summary>
    public static readonly DirectProperty<ModalHost, AvaloniaList<ModalSurface>> SurfacesProperty =
        AvaloniaProperty.RegisterDirect<ModalHost, AvaloniaList<ModalSurface>>(
            nameof(Surfaces),
            host => host.Surfaces);

    public static readonly StyledProperty<string> CloseLabelProperty =
        AvaloniaProperty.Register<ModalHost, string>(nameof(CloseLabel), "Close");

    public static readonly DirectProperty<ModalHost, bool> IsAnySurfaceOpenProperty =
        AvaloniaProperty.RegisterDirect<ModalHost, bool>(
            nameof(IsAnySurfaceOpen),
            host => host.IsAnySurfaceOpen);

    public static readonly DirectProperty<ModalHost, ModalSurface?> TopmostSurfaceProperty =
        AvaloniaProperty.RegisterDirect<ModalHost, ModalSurface?>(
            nameof(TopmostSurface),
            host => host.TopmostSurface);

    /// <summary>
    /// Raised on the topmost surface, not on the host, when Escape is pressed without modifiers. It
    /// bubbles from there, so handlers on the surface or its ancestors see it.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> DismissRequestedEvent =
        RoutedEvent.Register<ModalHost, RoutedEventArgs>(nameof(DismissRequested), RoutingStrategies.Bubble);

    /// <summary>
    /// Raised on the host for every key press that tunnels through it, before any check of whether
    /// a surface is open.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> KeyObservedEvent =
        RoutedEvent.Register<ModalHost, RoutedEventArgs>(nameof(KeyObserved), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<ModalActionEventArgs> ActionRequestedEvent =
        RoutedEvent.Register<ModalHost, ModalActionEventArgs>(nameof(ActionRequested), RoutingStrategies.Bubble);

    private readonly AvaloniaList<ModalSurface> surfaces = [];

    /// <summary>
    /// The control that had focus when the number of open surfaces went from zero to one. Switching
    /// between open surfaces leaves it unchanged.
    /// </summary>
    private Control? openedFrom;
    private bool isAnySurfaceOpen;
    private ModalSurface? topmostSurface;

    public ModalHost()
    {
        surfaces.CollectionChanged += (_, _) => AttachSurfaces();
        // The surfaces stack over the host's own content, each drawn only while it is presented.
        Template = new Avalonia.Controls.Templates.FuncControlTemplate<ModalHost>((host, _) => new Panel
        {
            Children =
            {
                new ContentPresenter { Name = "PART_ContentPresenter", [!ContentPresenter.ContentProperty] = host[!ContentProperty] },
                new ItemsControl { ItemsSource = host.Surfaces, ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new Panel()) },
            },
        });
        // Tunnelling, so an open surface's shortcuts and Escape are seen before the control that has the keyboard.
        AddHandler(KeyDownEvent, (_, e) => OnHostKeyDown(e), RoutingStrategies.Tunnel);
    }

    public AvaloniaList<ModalSurface> Surfaces => surfaces;

    public string CloseLabel
    {
        get => GetValue(CloseLabelProperty);
        set => SetValue(CloseLabelProperty, value);
    }

    public bool IsAnySurfaceOpen
    {
        get => isAnySurfaceOpen;
        private set => SetAndRaise(IsAnySurfaceOpenProperty, ref isAnySurfaceOpen, value);
    }

    public ModalSurface? TopmostSurface
    {
        get => topmostSurface;
        private set => SetAndRaise(TopmostSurfaceProperty, ref topmostSurface, value);
    }

    public event EventHandler<RoutedEventArgs>? DismissRequested
    {
        add => AddHandler(DismissRequestedEvent, value);
        remove => RemoveHandler(DismissRequestedEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? KeyObserved
    {
        add => AddHandler(KeyObservedEvent, value);
        remove => RemoveHandler(KeyObservedEvent, value);
    }

    public event EventHandler<ModalActionEventArgs>? ActionRequested
    {
        add => AddHandler(ActionRequestedEvent, value);
        remove => RemoveHandler(ActionRequestedEvent, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        Reconcile();
    }

    private void AttachSurfaces()
    {
        foreach (var surface in surfaces)
        {
            // Removing before adding keeps exactly one subscription per surface, since this loop
            // runs over every surface on each list change.
            surface.PropertyChanged -= OnSurfacePropertyChanged;
            surface.PropertyChanged += OnSurfacePropertyChanged;
        }

        Reconcile();
    }

    private void OnSurfacePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ModalSurface.IsOpenProperty || e.Property == ModalSurface.RankProperty)
        {
            Reconcile();
        }
    }

    private void Reconcile()
    {
        // OrderByDescending is a stable sort, so among open surfaces of equal Rank the one
        // earliest in the list wins. With none open, the winner is null.
        var winner = surfaces
            .Where(surface => surface.IsOpen)
            .OrderByDescending(surface => surface.Rank)
            .FirstOrDefault();
        var previous = TopmostSurface;

        // If the winner is unchanged, nothing moves focus and no new opener is recorded. A Rank
        // change that keeps the same surface on top therefore leaves focus alone.
        if (ReferenceEquals(previous, winner))
        {
            return;
        }

        // The opener is captured only on the first open, before any focus move is queued. Opening
        // a second surface over the first keeps the original opener.
        if (previous is null && winner is not null)
        {
            openedFrom = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        }

        foreach (var surface in surfaces)
        {
            surface.IsTopmost = ReferenceEquals(surface, winner);
        }

        TopmostSurface = winner;
        IsAnySurfaceOpen = winner is not null;

        if (winner is not null)
        {
            // Posted at Loaded priority so the surface's content has been laid out and can take
            // focus when the call runs.
            Dispatcher.UIThread.Post(FocusTopmostSurface, DispatcherPriority.Loaded);
        }
        else
        {
            Dispatcher.UIThread.Post(RestoreFocusToOpener, DispatcherPriority.Loaded);
        }

        FocusTrap.SetIsActive(this, winner is not null);
    }

    private void FocusTopmostSurface()
    {
        var surface = TopmostSurface;
        if (surface is not null && surface.IsOpen)
        {
            FocusFirstInput(surface);
        }
    }

    /// <summary>
    /// Gives the keyboard back to the control that had it before the first surface opened, when it is still in the
    /// tree and can take focus; the opener is forgotten either way.
    /// </summary>
    private void RestoreFocusToOpener()
    {
        var opener = openedFrom;
        openedFrom = null;
        // A surface opened again before this posted call ran keeps the focus it has.
        if (TopmostSurface is null && opener is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true, Focusable: true })
        {
            opener.Focus();
        }
    }

    /// <summary>
    /// Focuses the first input of a surface: its first visible, enabled text box, else its first focusable control.
    /// </summary>
    private static void FocusFirstInput(ModalSurface surface)
    {
        var candidates = surface.GetVisualDescendants()
            .OfType<InputElement>()
            .Where(element => element.Focusable && element.IsEffectivelyVisible && element.IsEffectivelyEnabled)
            .ToList();
        // Example: a surface holding a Button and then a TextBox focuses the TextBox. One holding
        // only Buttons focuses the first Button in visual-tree order.
        var target = candidates.FirstOrDefault(element => element is TextBox) ?? candidates.FirstOrDefault();
        target?.Focus();
    }

    private void OnHostKeyDown(KeyEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(KeyObservedEvent, this));

        var surface = TopmostSurface;
        if (surface is null)
        {
            return;
        }

        // While a PickerBox at or above the key's source is open, every key is left to it, Escape
        // included, so Escape there does not dismiss the surface.
        if (e.Source is Visual sourceVisual)
        {
            var openPicker = sourceVisual.FindAncestorOfType<PickerBox>(includeSelf: true);
            if (openPicker is not null && openPicker.IsOpen)
            {
                return;
            }
        }

        if (OpenDropDown.Owns(e.Source))
        {
            return;
        }

        // An open calendar in a DatePickerBox keeps only Escape, Up and Down. Other keys go on to
        // the surface.
        if ((e.Key == Key.Escape || e.Key == Key.Down || e.Key == Key.Up) && e.Source is Visual claimingSource)
        {
            var openDatePicker = claimingSource.FindAncestorOfType<DatePickerBox>(includeSelf: true);
            if (openDatePicker is not null && openDatePicker.IsCalendarOpen)
            {
                return;
            }
        }

        // Only the nearest IClaimsEnterKey at or above the source is asked. If it does not claim
        // Enter, the key reaches the surface's shortcuts even when an outer one would claim it.
        if ((e.Key == Key.Enter || e.Key == Key.Return) && e.KeyModifiers == KeyModifiers.None
            && e.Source is Visual { } enterSource
            && enterSource.GetSelfAndVisualAncestors().OfType<IClaimsEnterKey>().FirstOrDefault() is { ClaimsEnter: true })
        {
            return;
        }

        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            surface.RaiseEvent(new RoutedEventArgs(DismissRequestedEvent, surface));
            e.Handled = true;
            return;
        }

        // The key is marked handled only when the surface reports that it used the key, so other
        // keys still reach the focused control.
        if (surface.TryHandle(e.Key, e.KeyModifiers))
        {
            e.Handled = true;
        }
    }
}
