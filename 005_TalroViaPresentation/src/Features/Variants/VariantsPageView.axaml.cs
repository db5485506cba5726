using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentIcons.Avalonia;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>The advanced Products &gt; Attributes page (Professional+): a master–detail
/// editor below the advanced-mode section on the main Products page. Left column lists the
/// attributes (Color, Size, …) with a search field; right column shows the attribute's values
/// with a search field and an inline "Add value" row. Adding and editing a value are inline
/// rows, never modals; adding a value stays focused on its name field; the attribute editor is
/// the centered FormPanel dialog. A removed-attribute lock notice and a per-attribute SKU
/// strip ride along above the columns. All behaviour lives in VariantsPageViewModel; this code-
/// behind only does layout-tier focus handoff.</summary>
[EditionFeature(Feature.ProductVariants)]
public sealed partial class VariantsPageView : UserControl
{
    private VariantsPageViewModel model;

    // Origin-row memory: set only by opens that came from a specific table row, read the first
    // time a status change collapses the panel, then discarded — the next dismissal may find
    // the origin row gone (restore from the removed tab), which falls back cleanly.
    private UnitRowViewModel? opener;
    private bool attached;

    private bool unitPanelWasOpen;
    private bool attributeDialogWasOpen;

    public VariantsPageView()
    {
        InitializeComponent();
        // Tunnel routing lets this control see every pointer press before any descendant can
        // handle it and stop the event.
        this.AddHandler(PointerPressedEvent, OnAnyPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        model = App.Services.GetRequiredService<VariantsPageViewModel>();
        DataContext = model;
        model.PropertyChanged += OnModelChanged;
        model.UnitPanelOpened += OnUnitPanelOpened;
        model.AttributeDialogOpened += OnAttributeDialogOpened;
        model.ValueAdded += OnValueAdded;
        model.ValueEditStarted += OnValueEditStarted;
        AttachedToVisualTree += (_, _) =>
        {
            // AttachedToVisualTree can fire again when the view is re-parented. The previous
            // model was disposed on detach, so a later attach binds and loads a fresh one.
            if (attached)
            {
                model = App.Services.GetRequiredService<VariantsPageViewModel>();
                DataContext = model;
                model.PropertyChanged += OnModelChanged;
                model.UnitPanelOpened += OnUnitPanelOpened;
                model.AttributeDialogOpened += OnAttributeDialogOpened;
                model.ValueAdded += OnValueAdded;
                model.ValueEditStarted += OnValueEditStarted;
            }
            attached = true;
            model.LoadAsync();
        };
        // Every handler hooked up in the constructor is removed here, and then the model is
        // disposed. The view treats the model's lifetime as ending with its detach.
        DetachedFromVisualTree += (_, _) =>
        {
            // These unsubscriptions must mirror the subscriptions in the constructor one for one.
            // Any handler left attached would keep this view reachable from the model.
            model.PropertyChanged -= OnModelChanged;
            model.UnitPanelOpened -= OnUnitPanelOpened;
            model.AttributeDialogOpened -= OnAttributeDialogOpened;
            model.ValueAdded -= OnValueAdded;
            model.ValueEditStarted -= OnValueEditStarted;
            model.Dispose();
        };
    }

    private void OnUnitInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is not UnitRowViewModel unit)
        {
            return;
        }
        // The row is remembered before the edit starts. When the panel later collapses, the view
        // can then find its way back to the row that opened it.
        opener = unit;
        model.BeginEditUnit(unit.Uid);
    }

    // Scrim click / Esc dismisses the topmost open panel, mirroring the Layer's close button.
    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        // The unit panel is checked first because, when both are open, it is treated as the
        // topmost layer. Only when it is closed does a dismissal reach the attribute dialog.
        if (model.IsUnitPanelOpen)
        {
            model.CloseUnitPanel();
        }
        else
        {
            model.CloseAttributeDialog();
        }
    }

    // ── Attribute dialog header: add ────────────────────────────────────────────────────────

    private void OnAddAttribute(object? sender, RoutedEventArgs e) => model.BeginNewAttribute();

    /// <summary>Unit panel: a brand-new unit always returns to the full table.</summary>
    private void OnNewUnit(object? sender, RoutedEventArgs e)
    {
        // A new unit has no originating row. Clearing the field stops an earlier row from being
        // used as the return point.
        opener = null;
        model.BeginNewUnit();
    }

    private void OnAttributeDialogCancel(object? sender, RoutedEventArgs e) => model.CloseAttributeDialog();

    private void OnAttributeDialogSave(object? sender, RoutedEventArgs e) => model.SaveAttributeDialogAsync();

    private void OnUnitPanelCancel(object? sender, RoutedEventArgs e) => model.CloseUnitPanel();

    // ── Units panel footer ──────────────────────────────────────────────────────────────────

    private void OnUnitSave(object? sender, RoutedEventArgs e) => model.SaveUnitAsync(false);

    /// <summary>
    /// The two footer buttons share one save path and differ only in the flag passed: false for a
    /// plain save, true for save-another.
    /// </summary>
    private void OnUnitSaveAnother(object? sender, RoutedEventArgs e) => model.SaveUnitAsync(true);

    /// <summary>
    /// Archive and restore share one call, with the flag giving the target archived state.
    /// </summary>
    private void OnUnitArchive(object? sender, RoutedEventArgs e) => model.SetUnitArchivedAsync(true);

    private void OnUnitRestore(object? sender, RoutedEventArgs e) => model.SetUnitArchivedAsync(false);

    // ── Attribute dialog footer ─────────────────────────────────────────────────────────────

    private void OnArchiveAttribute(object? sender, RoutedEventArgs e) => model.SetAttributeArchivedAsync(true);

    /// <summary>
    /// Mirrors the unit footer. True archives the attribute and false restores it.
    /// </summary>
    private void OnRestoreAttribute(object? sender, RoutedEventArgs e) => model.SetAttributeArchivedAsync(false);

    // ── Values pane: add row + value edit row ───────────────────────────────────────────────

    private void OnAddValue(object? sender, RoutedEventArgs e) => model.AddValueAsync();

    private void OnCancelEditValue(object? sender, RoutedEventArgs e) => model.CancelEditValue();

    /// <summary>True when <paramref name="source"/> is the container itself or lies beneath it
    /// in the visual tree. Used to keep just-revealed, not-yet-laid-out panels (whose
    /// Bounds.Contains test is false in their first frame) from reading as outside clicks.</summary>
    private static bool IsInside(object? source, Visual container)
        => source is Visual v && (ReferenceEquals(v, container) || container.IsVisualAncestorOf(v));
}
