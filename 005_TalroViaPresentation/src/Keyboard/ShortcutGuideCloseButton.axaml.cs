/*
 * Routes header button clicks to the ShortcutGuideViewModel in DataContext and marks each event
 * handled; if DataContext is another type, the view-model calls are skipped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// Header control: Done / Close ✕ and the save‑pending status with Discard / Save.
/// Closing raises <see cref="ModalHost.DismissRequestedEvent"/> for the ModalHost.
/// </summary>
public sealed partial class ShortcutGuideCloseButton : UserControl
{
    public ShortcutGuideCloseButton()
    {
        InitializeComponent();
    }

    private void OnClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as ShortcutGuideViewModel)?.ClearQuery();
        // Raised even without a guide view model, and from this control, so it can bubble up to an
        // enclosing ModalHost.
        RaiseEvent(new RoutedEventArgs(ModalHost.DismissRequestedEvent, this));
        e.Handled = true;
    }

    private void OnDone(object? sender, RoutedEventArgs e)
    {
        (DataContext as ShortcutGuideViewModel)?.EndEditing();
        e.Handled = true;
    }

    private void OnDiscard(object? sender, RoutedEventArgs e)
    {
        (DataContext as ShortcutGuideViewModel)?.Editor?.Discard();
        e.Handled = true;
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // With no editor, Save does nothing; otherwise SaveAsync's task goes to
        // ViewTasks.ObserveOnCurrentContext instead of being awaited, so the handler returns at
        // once.
        var editor = (DataContext as ShortcutGuideViewModel)?.Editor;
        if (editor != null)
            ViewTasks.ObserveOnCurrentContext(editor.SaveAsync());
        e.Handled = true;
    }
}
