/*
 * Connects the product picker's controls to its view model and its host. The see-all button raises
 * SeeAllRequested, and choosing a row raises Chosen with that row's Guid tag. Hovering a row
 * selects it in the view model. Each change to the view model's SelectedIndex scrolls that row
 * into view.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Code-behind for the product picker. Surfaces the view's see-all / choose
/// requests as events and keeps the highlighted row in view.
/// </summary>
public partial class ProductPickerView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be removed when DataContext
    /// changes.
    /// </summary>
    private ViewModels.ProductPickerViewModel? watched;

    public ProductPickerView()
    {
        this.InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>The user asked to see all products.</summary>
    public event EventHandler? SeeAllRequested;

    /// <summary>A product row was chosen.</summary>
    public event EventHandler<Guid>? Chosen;

    private ViewModels.ProductPickerViewModel? Picker => DataContext as ViewModels.ProductPickerViewModel;

    private void OnSeeAllClicked(object? sender, RoutedEventArgs e) => SeeAllRequested?.Invoke(this, EventArgs.Empty);

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe first so a replaced view model no longer drives this view.
        if (watched is not null)
            watched.PropertyChanged -= OnPickerChanged;
        watched = Picker;
        if (watched is not null)
            watched.PropertyChanged += OnPickerChanged;
    }

    private void OnPickerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ViewModels.ProductPickerViewModel.SelectedIndex) || watched is not { } vm)
            return;
        var index = vm.SelectedIndex;
        // Indexes outside Results, such as -1, are ignored.
        if (index < 0 || index >= vm.Results.Count)
            return;

        if (PickerResults?.ContainerFromIndex(index) is { } container)
        {
            container.BringIntoView();
            return;
        }

        // Virtualised container not realised yet: keep it in view by position.
        if (PickerResults?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is { } scroller && vm.Results.Count > 0)
        {
            // Assumes equal row heights and centres the row. For example, an extent of 1000 with
            // 50 results gives rows of 20, so index 30 in a 200-high viewport gives an offset of
            // 600 - 100 = 500.
            var rowHeight = scroller.Extent.Height / vm.Results.Count;
            scroller.Offset = new Vector(scroller.Offset.X, Math.Max(0, index * rowHeight - scroller.Viewport.Height / 2));
        }
    }

    private void OnResultChosen(object? sender, RoutedEventArgs e)
    {
        // Nothing is raised unless the sender's Tag is a Guid.
        if (sender is Control { Tag: Guid rowKey })
            Chosen?.Invoke(this, rowKey);
    }

    private void OnResultPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is not Control { Tag: Guid rowKey } || Picker is not { } vm)
            return;
        // Skips Select when the hovered row is already selected.
        if (vm.SelectedRowKey != rowKey)
            vm.Select(rowKey);
    }
}
