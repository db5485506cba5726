using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The shortcuts tab of Setup: the keys table with its search and filter chips. Code-behind turns
/// row clicks and the pressed keys into the view model's calls.
/// </summary>
public sealed partial class ShortcutSettingsView : UserControl
{
    public ShortcutSettingsView(ShortcutSettingsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        // Tunnelled, so a key chosen for a command is caught before the search box takes it.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Design-time/tooling constructor.</summary>
    public ShortcutSettingsView() => InitializeComponent();

    private ShortcutSettingsViewModel? Model => DataContext as ShortcutSettingsViewModel;

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Leaving the screen ends waiting for a key and drops every look not written.
        Model?.Hidden();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is not { } model)
            return;
        var editor = model.Editor;
        if (editor.IsCapturing || editor.IsFinding)
        {
            e.Handled = true;
            switch (e.Key)
            {
                // A bare modifier waits for the key it leads into.
                case Key.None or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
                    or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin:
                    return;
                case Key.Escape when e.KeyModifiers == KeyModifiers.None:
                    if (editor.IsCapturing)
                        model.CancelCapture();
                    else
                        editor.EndFindByKey();
                    return;
            }

            var chord = SalesKeyMap.Chord(e.Key, e.KeyModifiers);
            if (editor.IsCapturing)
                model.TryCapture(chord);
            else
                editor.TryFindByKey(chord);
            return;
        }

        if (editor.HasClash && e.KeyModifiers == KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Key.Up:
                    editor.MoveClashChoice(-1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    editor.MoveClashChoice(1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    editor.ApplyClash();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    editor.CancelClash();
                    e.Handled = true;
                    break;
            }
        }
    }

    private static ShortcutEditRowViewModel? RowOf(object? sender) =>
        (sender as Control)?.DataContext as ShortcutEditRowViewModel;

    private void OnChange(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            Model?.BeginCapture(row.Command);
            // The Change button hides while a key is awaited; the view keeps the focus, so the key reaches it.
            Focus();
        }
    }

    private void OnPutBack(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
            Model?.Editor.PutBack(row.Command);
    }

    private void OnTurnOff(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
            Model?.Rebind(row.Command, ShortcutChord.None);
    }

    private void OnCancelCapture(object? sender, RoutedEventArgs e) => Model?.CancelCapture();

    private void OnClashOption(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ShortcutClashOption option)
            Model?.Editor.SelectClashChoice(option.Index);
    }

    private void OnApplyClash(object? sender, RoutedEventArgs e)
    {
        Model?.Editor.ApplyClash();
        // Apply hides with the clash panel; after "Choose a different key" the view takes the focus back, so the key reaches it.
        Focus();
    }

    private void OnFindByKey(object? sender, RoutedEventArgs e) => Model?.Editor.BeginFindByKey();

    private void OnClearQuery(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            model.Query = string.Empty;
    }

    private void OnRestoreDefaults(object? sender, RoutedEventArgs e) => Model?.RestoreDefaults();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            ViewTasks.Observe(model.SaveAsync());
    }
}
