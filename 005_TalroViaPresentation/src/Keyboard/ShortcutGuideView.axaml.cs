using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// The shortcut guide. It holds the group rail, the one group being shown, and the editor for
/// that group's keys.
///
/// Keys are read in a preview handler, so they are dealt with here before anything beneath can
/// react to them.
///
/// The search box is the only text box here. Up and Down step the groups and Page Up and Page
/// Down scroll the list, so the search box keeps the keys it needs for its text.
/// </summary>
public sealed partial class ShortcutGuideView : UserControl
{
    public ShortcutGuideView()
    {
        // The rows are built in code (ShortcutGuideView.Templates.axaml.cs), and the layout finds their templates by key.
        Resources["KeyCapTemplate"] = CreateKeyCapTemplate();
        Resources["EntryTemplate"] = CreateEntryTemplate();
        Resources["BlockTemplate"] = CreateBlockTemplate();
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Called when the window is open, so the first keystroke is not spent on a click.
    /// </summary>
    public void FocusSearch() => SearchBox.FocusInput();

    private ShortcutGuideViewModel? Guide => DataContext as ShortcutGuideViewModel;

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (Guide is { } g)
        {
            // The view stores a delegate rather than a flag, so the view model checks attachment
            // and visibility at the moment it asks, not when the context was set.
            g.IsOnScreen = () => this.IsAttachedToVisualTree() && IsEffectivelyVisible;
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var g = Guide;
        if (g is null)
        {
            return;
        }

        // Editor keys come before the modifier check below, because capture has to see modified
        // chords such as Ctrl+S.
        if (g.IsEditing && g.Editor is { } ed && HandleEditorKey(g, ed, e))
        {
            return;
        }

        // The guide's own key closes it, as its words say; the search is dropped first, so the dismiss closes rather than clears.
        if (g.Localiser.Keyboard.Matches(SalesCommand.ShortcutGuide, SalesKeyMap.Chord(e.Key, e.KeyModifiers)))
        {
            g.ClearQuery();
            RaiseEvent(new RoutedEventArgs(ModalHost.DismissRequestedEvent, this));
            e.Handled = true;
            return;
        }

        // A modified chord is left for the shell window to handle.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // The search field keeps the text, the caret and its backspace bindings.
        switch (e.Key)
        {
            case Key.Up:
                g.SelectPreviousGroup();
                // A new group starts at the top. Keeping the old offset could land partway down a
                // shorter list.
                ListScroll.Offset = default;
                e.Handled = true;
                break;
            case Key.Down:
                g.SelectNextGroup();
                ListScroll.Offset = default;
                e.Handled = true;
                break;
            case Key.PageUp:
                Scroll(-1);
                e.Handled = true;
                break;
            case Key.PageDown:
                Scroll(1);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Capture first, then the leave question, then Up/Down/Enter over a clash, then the select
    /// chord. Returns whether the key was consumed here rather than passed on to the group list.
    /// </summary>
    private static bool HandleEditorKey(ShortcutGuideViewModel guide, ShortcutEditorViewModel editor, KeyEventArgs e)
    {
        if (editor.IsCapturing)
        {
            e.Handled = true;
            switch (e.Key)
            {
                case Key.None:
                // A bare modifier is swallowed without capturing, so pressing Ctrl alone never
                // records a chord.
                case Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
                    or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin:
                    // Wait for the letter this modifier leads into.
                    return true;
                // Only a plain Escape cancels. Shift+Escape and other modified Escapes fall
                // through and are captured as chords.
                case Key.Escape when e.KeyModifiers == KeyModifiers.None:
                    editor.CancelCapture();
                    return true;
            }

            // Every other key, including Enter and Up/Down, is bound here rather than acted on.
            editor.TryCapture(SalesKeyMap.Chord(e.Key, e.KeyModifiers));
            return true;
        }

        // While the leave question is up, every key is consumed, so the list underneath cannot
        // move. Only a plain Enter answers it.
        if (editor.ShowsLeaveQuestion)
        {
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                Observe(editor.SaveAndLeaveAsync());
            }

            e.Handled = true;
            return true;
        }

        // Over a clash the editor is one short list. Up and Down move its highlight and Enter
        // applies it.
        if (editor.HasClash && e.KeyModifiers == KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Key.Up:
                    editor.MoveClashChoice(-1);
                    e.Handled = true;
                    return true;
                case Key.Down:
                    editor.MoveClashChoice(1);
                    e.Handled = true;
                    return true;
                case Key.Enter:
                    editor.ApplyClash();
                    e.Handled = true;
                    return true;
            }
        }

        // The save chord (the editor's SaveKey) saves straight from the list when there is something to save.
        if (!editor.HasClash
            && guide.Localiser.Keyboard.Matches(SalesCommand.PageSave, SalesKeyMap.Chord(e.Key, e.KeyModifiers)))
        {
            if (editor.CanSaveNow)
            {
                Observe(editor.SaveAsync());
            }

            e.Handled = true;
            return true;
        }

        // False lets the Up/Down and Page keys in the preview handler run.
        return false;
    }

    /// <summary>
    /// Key and click handlers are synchronous, so the save tasks are handed off here instead of
    /// awaited.
    /// </summary>
    private static void Observe(Task task)
    {
        ViewTasks.ObserveOnCurrentContext(task);
    }

    /// <summary>
    /// Scrolls a viewport height less a margin, so the last row seen before the jump is still
    /// the first row seen after it.
    /// </summary>
    private void Scroll(int direction)
    {
        // A margin off the viewport, floored at one row so the step never reaches zero.
        var margin = System.Math.Max(ListScroll.Viewport.Height - 44, 44);
        // The offset is floored at 0 so Page Up at the top stays put. For example, a 400 viewport
        // steps 356 and a 60 viewport steps 44, not 16.
        ListScroll.Offset = new Avalonia.Vector(
            ListScroll.Offset.X,
            System.Math.Max(0, ListScroll.Offset.Y + (direction * margin)));
    }

    private void OnRailPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not ShortcutGuideRailItem item || Guide is not { } g)
        {
            return;
        }

        if (item.IsChangedRow)
        {
            // The changed row has no group of its own, so it uses its own selection call.
            g.SelectChanged();
        }
        else
        {
            g.SelectedGroup = item.Group;
        }

        ListScroll.Offset = default;
        e.Handled = true;

        // Hand the focus back to the search box so the keys keep working after a click.
        FocusSearch();
    }

    private static ShortcutEditRowViewModel? RowOf(object? sender) =>
        (sender as Control)?.DataContext as ShortcutEditRowViewModel;

    private void OnChange(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            Guide?.Editor?.BeginCapture(row.Command);
            // The Change button hides while a key is awaited; the view keeps the focus, so the key reaches it.
            Focus();
        }
    }

    private void OnPutBack(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
            Guide?.Editor?.PutBack(row.Command);
        FocusSearch();
    }

    private void OnClashOption(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ShortcutClashOption option)
            Guide?.Editor?.SelectClashChoice(option.Index);
    }

    private void OnApplyClash(object? sender, RoutedEventArgs e)
    {
        Guide?.Editor?.ApplyClash();
        Focus();
    }

    // The buttons below hide once pressed, so each hands the keyboard back to the search box, where Escape and the
    // guide's keys reach it again.
    private void OnChangeKeys(object? sender, RoutedEventArgs e)
    {
        Guide?.BeginEditing();
        FocusSearch();
    }

    private void OnDone(object? sender, RoutedEventArgs e)
    {
        Guide?.EndEditing();
        FocusSearch();
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Guide?.Editor is { } ed)
            Observe(ed.SaveAsync());
        FocusSearch();
    }

    private void OnLeaveKeep(object? sender, RoutedEventArgs e)
    {
        Guide?.Editor?.KeepEditing();
        FocusSearch();
    }

    private void OnLeaveDiscard(object? sender, RoutedEventArgs e)
    {
        Guide?.Editor?.DiscardAndLeave();
        FocusSearch();
    }

    private void OnLeaveSave(object? sender, RoutedEventArgs e)
    {
        if (Guide?.Editor is { } ed)
        {
            Observe(ed.SaveAndLeaveAsync());
        }
        FocusSearch();
    }
}
