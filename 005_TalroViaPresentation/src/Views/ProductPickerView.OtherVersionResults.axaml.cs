/*
 * Drives a keyboard-first pick flow across a search box, a results list and a quantity box, ending
 * in ConfirmRequested. Down, Tab or Enter in the search box selects the first result and focuses
 * the list. Up goes back to the search box, and Tab or Enter moves on to the quantity box. Enter
 * or Tab in the quantity box, or a pointer release on the list, raises the event with the parsed
 * quantity. The list's scroll template and panel are built in code rather than markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Linq;

namespace TalroVia.Presentation.Views;

/// <summary>Reusable quick-pick product search (item / stationery) backed by
/// ProductPickerViewModel. Raises ConfirmRequested(quantity) when a row is
/// chosen.</summary>
public partial class ProductPickerView : UserControl
{
    /// <summary>
    /// Binding ItemsPanel through a TemplateBinding makes the presenter use whatever panel the list
    /// is given, here ResultsPanel. Registering in the name scope lets the scroller be found by its
    /// name.
    /// </summary>
    private static readonly FuncControlTemplate<ItemsControl> ResultsTemplate = new((owner, scope) =>
    {
        var presenter = new ItemsPresenter();
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        return new ScrollViewer
        {
            Name = "PickerScroller",
            MaxHeight = 460,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = presenter
        }.RegisterInNameScope(scope);
    });

    /// <summary>
    /// A virtualizing panel only creates rows near the viewport, so long result lists stay cheap.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ResultsPanel = new(() => new VirtualizingStackPanel());

    public event EventHandler<decimal>? ConfirmRequested;

    public ProductPickerView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, which is what assigns the Results field.
        Results.Template = ResultsTemplate;
        Results.ItemsPanel = ResultsPanel;
    }

    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        // Focus is forwarded only when it lands on the view itself, so focusing a child such as
        // the quantity box is not redirected.
        if (ReferenceEquals(e.Source, this) && this.FindControl<TextBox>("SearchBox") is { } box)
            box.Focus();
    }

    private void Confirm()
    {
        // Parsing uses French number format, so "2,5" gives 2.5. Blank or unparsable text falls
        // back to 1, and zero or negative values such as "-3" are also sent as 1.
        var qty = decimal.TryParse(
            QtyBox.Text?.Trim(),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
            out var q) ? q : 1m;
        ConfirmRequested?.Invoke(this, qty <= 0 ? 1m : qty);
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                if (Results.Items is { Count: > 0 })
                {
                    var first = Results.Items.Cast<object?>().FirstOrDefault();
                    Results.SelectedItem = first;
                    Results.Focus();
                }
                e.Handled = true;
                break;

            case Key.Tab:
            case Key.Enter:
                // When the results are hidden, the key is left unhandled, so Tab keeps its normal
                // focus movement.
                if (ResultsRegion.IsVisible)
                {
                    if (Results.Items is { Count: > 0 })
                    {
                        var first = Results.Items.Cast<object?>().FirstOrDefault();
                        Results.SelectedItem = first;
                        Results.Focus();
                    }
                    e.Handled = true;
                }
                break;
        }
    }

    private void OnResultsKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                // Return focus to the search box.
                if (this.FindControl<TextBox>("SearchBox") is { } box)
                    box.Focus();
                e.Handled = true;
                break;

            case Key.Tab:
                // Move to the quantity field for an immediate confirm.
                if (this.FindControl<TextBox>("QtyBox") is { } qty)
                {
                    qty.Focus();
                    // Putting the caret at the end lets typed digits extend the existing quantity.
                    qty.CaretIndex = qty.Text?.Length ?? 0;
                }
                e.Handled = true;
                break;

            case Key.Enter:
                // Select and move to qty so user can type quantity and commit.
                if (this.FindControl<TextBox>("QtyBox") is { } qty2)
                {
                    qty2.Focus();
                    qty2.CaretIndex = qty2.Text?.Length ?? 0;
                }
                e.Handled = true;
                break;
        }
    }

    private void OnResultsPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        Confirm();
    }

    private void OnQtyKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter / Tab on the quantity field submits the pick with the typed
        // quantity — no clicking required.
        if (e.Key is Key.Enter or Key.Tab)
        {
            Confirm();
            // Marking the key handled stops Tab from also moving focus after the confirm.
            e.Handled = true;
        }
    }
}
