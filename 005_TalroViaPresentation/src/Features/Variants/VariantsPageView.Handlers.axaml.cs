/*
 * Connects a variants page to its view model. Table invocations, row button clicks and key presses
 * are routed into model commands. Keyboard focus moves after the model opens or closes its unit
 * panel, attribute dialog or value editor, with each focus call posted at Loaded priority. Loading
 * starts on the first attach only, and detaching unhooks the model's events and disposes the
 * model. The opener field remembers which unit row opened the panel, so that closing the panel can
 * return focus to that row.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Variants;

[EditionFeature(Feature.ProductVariants)]
public sealed partial class VariantsPageView : UserControl
{
    private readonly VariantsPageViewModel model;
    /// <summary>
    /// The unit row whose invocation opened the panel. It is null when the panel was opened through
    /// New unit, so closing the panel falls back to the New unit button.
    /// </summary>
    private UnitRowViewModel? opener;
    private bool attached;
    /// <summary>
    /// The last open states seen, compared in OnModelChanged to detect open and close transitions.
    /// </summary>
    private bool unitPanelWasOpen;
    private bool attributeDialogWasOpen;

    public VariantsPageView(VariantsPageViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        this.model = model;
        DataContext = model;
        UnitsTable.ItemInvoked += OnUnitInvoked;
        // A single page-level handler catches clicks bubbling up from buttons inside row
        // templates, so the templates need no handlers of their own.
        AddHandler(Button.ClickEvent, OnRowButtonClick);
        // Tunnel routing lets the page see a key before the focused control does, such as a
        // TextBox, so shortcuts and Enter can be claimed first.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        model.PropertyChanged += OnModelChanged;
        model.UnitPanelOpened += OnUnitPanelOpened;
        model.AttributeDialogOpened += OnAttributeDialogOpened;
        model.ValueAdded += OnValueAdded;
        model.ValueEditStarted += OnValueEditStarted;
        AttachedToVisualTree += (_, _) =>
        {
            // Guards against a second load when the view is attached again.
            if (attached) return;
            attached = true;
            _ = model.LoadAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Removes the view's handlers from the model before disposing it. The table and routed
            // handlers added above stay in place.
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
        if (e.Item is UnitRowViewModel row)
        {
            // Stored before the panel opens so that its close can return focus to this row.
            opener = row;
            model.BeginEditUnit(row.Uid);
        }
    }

    private void OnRowButtonClick(object? sender, RoutedEventArgs e)
    {
        // The kind of row is told apart by the clicked element's DataContext, either a value row
        // or a starter.
        if (e.Source is Control { DataContext: ValueRowViewModel value })
        {
            e.Handled = true;
            // FindAncestorOfType with true also checks the source itself. A Tag of "edit" begins
            // editing, and any other button on a value row flips its archived state: an archived
            // value calls SetValueArchivedAsync(uid, false).
            if ((e.Source as Visual)?.FindAncestorOfType<Button>(true)?.Tag as string == "edit")
                model.BeginEditValue(value.Uid);
            else
                _ = model.SetValueArchivedAsync(value.Uid, !value.IsArchived);
        }
        else if (e.Source is Control { DataContext: StarterViewModel starter })
        {
            e.Handled = true;
            _ = model.AddStarterAsync(starter);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var enter = e.Key == Key.Enter;
        // An open panel or dialog takes precedence. While the unit panel is open only the two save
        // shortcuts are handled, and all other keys pass through.
        if (model.IsUnitPanelOpen)
        {
            if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageSave, e))
            {
                e.Handled = true;
                _ = model.SaveUnitAsync(false);
            }
            else if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageSaveAndAdd, e))
            {
                e.Handled = true;
                _ = model.SaveUnitAsync(true);
            }
        }
        else if (model.IsAttributeDialogOpen)
        {
            // In the attribute dialog, Enter with no modifiers in any TextBox saves, just as the
            // save shortcut does.
            if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageSave, e)
                || (e.KeyModifiers == KeyModifiers.None && enter && e.Source is TextBox))
            {
                e.Handled = true;
                _ = model.SaveAttributeDialogAsync();
            }
        }
        else if (e.KeyModifiers == KeyModifiers.None && enter && IsInside(e.Source, AddValueRow))
        {
            // The value being added is focused, so its Enter reaches the page
            // before the box's own submit handler: the row's primary action,
            // exactly where the pointer would go.
            e.Handled = true;
            _ = model.AddValueAsync();
        }
        else if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape && model.IsEditingValue
            && IsInside(e.Source, AddValueRow))
        {
            e.Handled = true;
            model.CancelEditValue();
        }
        else if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageNew, e))
        {
            e.Handled = true;
            // Clearing opener makes focus return to New unit when the new unit's panel closes.
            opener = null;
            if (model.IsUnitsMode)
                model.BeginNewUnit();
            else
                model.BeginNewAttribute();
        }
        else if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageFind, e) && model.ShowsUnits)
        {
            e.Handled = true;
            UnitFind.FocusInput();
        }
    }

    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        // One dismiss handler serves both overlays, and the unit panel is checked first.
        if (model.IsUnitPanelOpen) model.CloseUnitPanel(); else model.CloseAttributeDialog();
    }

    private void OnAddAttribute(object? sender, RoutedEventArgs e) => model.BeginNewAttribute();

    private void OnNewUnit(object? sender, RoutedEventArgs e)
    {
        opener = null;
        model.BeginNewUnit();
    }

    private void OnAttributeDialogCancel(object? sender, RoutedEventArgs e) => model.CloseAttributeDialog();
    private void OnAttributeDialogSave(object? sender, RoutedEventArgs e) => _ = model.SaveAttributeDialogAsync();
    private void OnUnitPanelCancel(object? sender, RoutedEventArgs e) => model.CloseUnitPanel();
    private void OnUnitSave(object? sender, RoutedEventArgs e) => _ = model.SaveUnitAsync(false);
    private void OnUnitSaveAnother(object? sender, RoutedEventArgs e) => _ = model.SaveUnitAsync(true);
    private void OnUnitArchive(object? sender, RoutedEventArgs e) => _ = model.SetUnitArchivedAsync(true);
    private void OnUnitRestore(object? sender, RoutedEventArgs e) => _ = model.SetUnitArchivedAsync(false);
    private void OnArchiveAttribute(object? sender, RoutedEventArgs e) => _ = model.SetAttributeArchivedAsync(true);
    private void OnRestoreAttribute(object? sender, RoutedEventArgs e) => _ = model.SetAttributeArchivedAsync(false);
    private void OnAddValue(object? sender, RoutedEventArgs e) => _ = model.AddValueAsync();
    private void OnCancelEditValue(object? sender, RoutedEventArgs e) => model.CancelEditValue();

    /// <summary>
    /// Posting at Loaded priority defers the focus call until the box that has just been shown has
    /// been laid out.
    /// </summary>
    private void OnValueEditStarted(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => NewValueNameBox.Focus(), DispatcherPriority.Loaded);
    private void OnUnitPanelOpened(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => UnitNameBox.Focus(), DispatcherPriority.Loaded);

    private void OnAttributeDialogOpened(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => AttributeNameBox.Focus(), DispatcherPriority.Loaded);

    private void OnValueAdded(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => NewValueNameBox.Focus(), DispatcherPriority.Loaded);

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only whole-object notifications, where the name is null or empty, are acted on. A change
        // to a single named property does not update the tracked open states.
        if (e.PropertyName is not (null or "")) return;
        var unitOpen = model.IsUnitPanelOpen;
        var dialogOpen = model.IsAttributeDialogOpen;
        if (unitOpen != unitPanelWasOpen)
        {
            unitPanelWasOpen = unitOpen;
            if (!unitOpen)
            {
                // Focus returns to the unit that opened the panel when it is
                // still there, and to New unit otherwise.
                var back = opener;
                // The opener is copied at close time, so the posted callback uses the row that
                // opened this panel even if opener changes before it runs.
                Dispatcher.UIThread.Post(() =>
                {
                    // The row may have left UnitRows after a save or archive, in which case focus
                    // goes to New unit if that button is visible.
                    if (back is not null && model.UnitRows.Contains(back)) UnitsTable.FocusItem(back);
                    else if (NewUnitButton.IsVisible) NewUnitButton.Focus();
                }, DispatcherPriority.Loaded);
            }
        }
        if (dialogOpen != attributeDialogWasOpen)
        {
            attributeDialogWasOpen = dialogOpen;
            // Focus returns to Add attribute only when that button is visible. Otherwise focus is
            // left where it is.
            if (!dialogOpen && AddAttributeButton.IsVisible)
                Dispatcher.UIThread.Post(() => AddAttributeButton.Focus(), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Returns true when the source is the container itself or one of its visual descendants.
    /// Non-Visual sources and null give false.
    /// </summary>
    private static bool IsInside(object? source, Visual container)
        => source is Visual visual && (ReferenceEquals(visual, container) || container.IsVisualAncestorOf(visual));
}
