using System;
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

    private void OnClear(object? sender, RoutedEventArgs e) => Model?.Clear();

    private void OnOpenResult(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: SettingsSearchResultViewModel result })
            Model?.Open(result);
    }
}
