using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Setup;

/// <summary>The setup search: the box and the results list under it, driven from the keyboard or a click.</summary>
public sealed partial class SettingsSearchView : UserControl
{
    public SettingsSearchView(SettingsSearchViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        DataContext = model;
        // Coming back to the box shows the results again while the text is still there.
        SearchBox.GotFocus += (_, _) => model.Reopen();
        // The row the arrow keys chose is scrolled into the list's view.
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsSearchViewModel.SelectedIndex))
                ResultsList.ContainerFromIndex(model.SelectedIndex)?.BringIntoView();
        };
    }

    // XAML-preview constructor.
    public SettingsSearchView() => InitializeComponent();

    private SettingsSearchViewModel? Model => DataContext as SettingsSearchViewModel;

    private void OnBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is not { } model || e.KeyModifiers != KeyModifiers.None)
            return;
        switch (e.Key)
        {
            case Key.Down:
                model.MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                model.MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                e.Handled = model.OpenSelected();
                break;
            case Key.Escape when model.IsOpen:
                model.Close();
                e.Handled = true;
                break;
        }
    }

    /// <summary>The setup search key puts the keyboard in the box; true when it was that key.</summary>
    public bool FocusOnKey(KeyEventArgs e) => Model is { } model && model.PageKeys.Matches(SalesCommand.SetupSearch, e) && SearchBox.Focus();

    /// <summary>Keeps the results card to the room under the box in the window, so the list drops under the box and scrolls.</summary>
    private void OnResultsOpened(object? sender, EventArgs e)
    {
        if (TopLevel.GetTopLevel(SearchBox) is { } top && SearchBox.TranslatePoint(new Point(0, SearchBox.Bounds.Height), top) is { } under)
            ResultsCard.MaxHeight = Math.Max(0, top.ClientSize.Height - under.Y);
    }

    private void OnClear(object? sender, RoutedEventArgs e) => Model?.Clear();

    private void OnOpenResult(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: SettingsSearchResultViewModel result })
            Model?.Open(result);
    }
}
