using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;
using System;
using System.ComponentModel;

namespace TalroVia.Presentation.Keyboard;

// The row list of the shortcut sheet's edit mode. The list picks its template per
// row here: a detail row, a heading row or a plain line, each from the control's
// resources.
public sealed partial class ShortcutEditList : UserControl
{
    // The editor being watched, and whether it was capturing a key or showing a
    // clash when it last changed. A DataContext change resets the two.
    private ShortcutEditorViewModel? watched;
    private bool editing;

    // The command of the row that was live when the capture began.
    private SalesCommand? liveCommand;

    public ShortcutEditList()
    {
        InitializeComponent();

        DataContextChanged += delegate { ChooseRows(); };

        // A theme switch does not rebuild the items, so the cap colours are set
        // again here.
        ActualThemeVariantChanged += delegate { ApplyPalette(); };
    }

    private ShortcutEditorViewModel? Editor => DataContext as ShortcutEditorViewModel;

    private void ApplyPalette() =>
        ShortcutCapsView.SetPalette(EditRows, ShortcutCapPalette.Resolve(this, Editor?.IsCompact == true));

    private void ChooseRows()
    {
        // Unhooking the old editor first keeps a replaced DataContext from still driving this
        // list.
        if (watched != null)
        {
            watched.PropertyChanged -= OnEditorChanged;
        }

        watched = Editor;
        // A new editor starts out as not editing, so its first non-editing change does not post a
        // keyboard hand-back.
        editing = false;

        if (watched is null)
        {
            return;
        }

        watched.PropertyChanged += OnEditorChanged;

        // ShowsPlace decides which pair of resources is used, for example "TableHeading" and
        // "TableLine" rather than "GuideHeading" and "GuideLine".
        var prefix = watched.ShowsPlace ? "Table" : "Guide";

        // A resource that fails to load leaves the current template in place.
        if (FindTemplate(prefix + "Heading") is { } heading
            && FindTemplate(prefix + "Line") is { } line
            && FindTemplate("EditDetail") is { } detail)
        {
            // The detail check comes before the heading check, so a row that is both builds as a
            // detail. Rows of any other type get no template from here.
            EditRows.ItemTemplate = new FuncDataTemplate(
                data => data is ShortcutEditRowViewModel,
                (data, _) =>
                    data is not ShortcutEditRowViewModel row
                        ? null
                        : (row.IsDetail ? detail : row.IsHeading ? heading : line)
                            .Build(data),
                false);
        }

        // An editor that arrives after the sheet is already in the tree gets its
        // palette here.
        if (this.IsAttachedToVisualTree())
        {
            ApplyPalette();
        }
    }

    /// <summary>
    /// A resource that is missing, or is not a data template, gives null here instead of throwing.
    /// </summary>
    private IDataTemplate? FindTemplate(string key) =>
        Resources.TryGetResource(key, null, out var value) ? value as IDataTemplate : null;

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a clash or capture change can move the edit state. Any other property, or a
        // DataContext that is no longer an editor, leaves the state and the keyboard untouched.
        if (e.PropertyName is not nameof(ShortcutEditorViewModel.HasClash)
                              and not nameof(ShortcutEditorViewModel.IsCapturing)
            || Editor is not { } editor)
        {
            return;
        }

        var editingNow = editor.HasClash || editor.IsCapturing;

        if (editingNow)
        {
            TakeKeyboard(editor);

            // After the handler and the bindings have finished with this change.
            Dispatcher.UIThread.Post(Reveal, DispatcherPriority.Background);
        }
        else if (editing)
        {
            // The capture ended; the keyboard is given back once the bindings have
            // settled.
            Dispatcher.UIThread.Post(GiveKeyboardBack, DispatcherPriority.Background);
        }

        // The previous state is kept, so the keyboard is given back only on the change from
        // editing to not editing, and only once per capture.
        editing = editingNow;
    }

    private void TakeKeyboard(ShortcutEditorViewModel editor)
    {
        // The command of the row being captured.
        foreach (var row in editor.Rows)
        {
            // Only the first live row is used. If no row is live, the command from the previous
            // capture is kept.
            if (row.IsLive)
            {
                liveCommand = row.Command;
                break;
            }
        }

        EnsureFocus();
    }

    private void Reveal()
    {
        if (Editor is not { } editor)
        {
            return;
        }

        // Both stay at -1 when nothing matches. If several rows are live or detail, the last one
        // of each wins.
        var live = -1;
        var below = -1;

        for (var index = 0; index < editor.Rows.Count; index++)
        {
            var row = editor.Rows[index];

            if (row.IsDetail)
            {
                below = index;
            }
            else if (row.IsLive)
            {
                live = index;
            }
        }

        // With no live row there is nothing to reveal, so focus is not taken either.
        if (live < 0)
        {
            return;
        }

        EnsureFocus();

        // The live row first, then the detail below it.
        EditRows.ScrollIntoView(live);

        // The detail is brought into view on a later pass than the live row. Its scroll then
        // settles last and is not undone by the first one.
        if (below >= 0)
        {
            // Once the panel has its size for the fields underneath.
            Dispatcher.UIThread.Post(
                () => EditRows.ContainerFromIndex(below)?.BringIntoView(),
                DispatcherPriority.Background);
        }
    }

    // Begins capturing a key for the command a row belongs to. The command rides
    // as the sender's Tag, so one handler serves every row.
    private void OnChange(object? sender, RoutedEventArgs e)
    {
        if (Editor is { } editor && sender is Control { Tag: SalesCommand command })
        {
            editor.BeginCapture(command);
        }
    }

    private void OnPutBack(object? sender, RoutedEventArgs e)
    {
        if (Editor is { } editor && sender is Control { Tag: SalesCommand command })
        {
            editor.PutBack(command);
        }
    }

    private void OnTurnOff(object? sender, RoutedEventArgs e)
    {
        if (Editor is { } editor && sender is Control { Tag: SalesCommand command })
        {
            editor.TurnOff(command);
        }
    }

    // One of a clash's offers. The option model is the sender's DataContext, so
    // the choice is read off it.
    private void OnOptionPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press as handled stops it from reaching the row beneath the option.
        if (Editor is { } editor
            && sender is Control { DataContext: ShortcutClashOption option })
        {
            editor.SelectClashChoice(option.Index);
            e.Handled = true;
        }
    }

    // A clash's two buttons.
    private void OnApplyClash(object? sender, RoutedEventArgs e) => Editor?.ApplyClash();

    private void OnCancelClash(object? sender, RoutedEventArgs e) => Editor?.CancelClash();
}
