/*
 * Connects the panel's controls to a BulkCreateOptionsPanelModel taken from DataContext, or to the
 * OptionCardModel behind a clicked control. Watch keeps the panel subscribed to one model's
 * PropertyChanged and Prepared events at a time. When that model starts or stops asking the
 * removal question, focus moves between the Keep button and the Root element. Prepared schedules a
 * measure at a fixed size. Handlers that need the panel model do nothing when DataContext holds
 * none.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

public sealed partial class BulkCreateOptionsPanel : UserControl
{
    /// <summary>
    /// Size passed to Measure after Prepared fires.
    /// </summary>
    private const double PreparedWidth = 560;
    private const double PreparedHeight = 700;

    /// <summary>
    /// The model whose events are currently attached. It is kept apart from DataContext so the old
    /// handlers can still be detached after DataContext has changed.
    /// </summary>
    private BulkCreateOptionsPanelModel? watched;
    /// <summary>
    /// IsAsking as last acted on. Focus moves only when the model's value differs from this, so
    /// repeated notifications in the same state don't move focus again.
    /// </summary>
    private bool wasAsking;

    private BulkCreateOptionsPanelModel? Model => DataContext as BulkCreateOptionsPanelModel;

    /// <summary>
    /// Detaching from the previous model comes first; otherwise a replaced model would keep calling
    /// OnModelChanged and OnPrepared on this panel.
    /// </summary>
    private void Watch()
    {
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched.Prepared -= OnPrepared;
        }

        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            watched.Prepared += OnPrepared;
        }
    }

    /// <summary>
    /// Moves focus with the removal question: onto its Keep answer when it is asked, and back to
    /// the panel once it is answered. Only whole-object notifications and IsOpen can change it.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name signals that every property may have changed. For example,
        // IsAsking turning true while wasAsking is false sends focus to KeepButton; a second
        // notification with IsAsking still true returns here.
        if (Model is not { } model
            || e.PropertyName is not (null or "" or nameof(BulkCreateOptionsPanelModel.IsOpen))
            || model.IsAsking == wasAsking)
            return;
        wasAsking = model.IsAsking;
        var target = this.FindControl<Control>(wasAsking ? "KeepButton" : "Root");
        // FindControl may return null, hence the conditional call. Posting at Loaded priority
        // defers the focus instead of doing it inside the notification.
        Dispatcher.UIThread.Post(() => target?.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Posted at Background priority, so the measure runs after work queued at higher priorities.
    /// </summary>
    private void OnPrepared(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            Measure(new Size(PreparedWidth, PreparedHeight));
        }, DispatcherPriority.Background);

    /// <summary>Escape steps back out of the question or closes the drawer; Enter answers as the confirm button does.</summary>
    private void OnPanelKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys with any modifier, such as Shift+Enter, and keys already handled elsewhere are left
        // alone.
        if (e.Handled || Model is not { } model || e.KeyModifiers != KeyModifiers.None)
            return;
        if (e.Key == Key.Escape)
        {
            model.Dismiss();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
            e.Handled = model.AnswerEnter();
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model?.Close();
    private void OnConfirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model?.Confirm();
    private void OnLay(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model?.Lay();
    private void OnKeepTyped(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Model?.KeepTyped();

    private void OnAddAttribute(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Model is not { } model
            || (sender as Control)?.Tag is not string name)
            return;

        // An empty Tag marks the control that reveals all attributes; any other string is the
        // attribute name to add as a card.
        if (name.Length == 0)
            model.ShowAllAttributes();
        else
            model.AddCard(name);
    }

    // Every add chip the layout builds shares this handler; the clicked chip's item says which
    // attribute to add as a card, or, for the "more" chip, that every attribute should show.
    private void OnAddAnother(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The chip comes from the clicked control's DataContext, not its Tag, because these
        // controls are generated from items.
        if (Model is not { } model || (sender as Control)?.DataContext is not OptionAddChip chip)
            return;

        if (chip.IsMore)
            model.ShowAllAttributes();
        else
            model.AddCard(chip.Name);
    }

    private void OnRemoveCard(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Model is not { } model) return;
        if ((sender as Control)?.DataContext is OptionCardModel card)
            model.RemoveCard(card);
    }

    private void OnMoreValues(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is OptionCardModel card)
            card.ToggleMore();
    }

    private void OnBeginAddValue(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is OptionCardModel card)
            card.BeginAddValue();
    }

    private void OnNewValueKeyDown(object? sender, KeyEventArgs e)
    {
        if ((sender as Control)?.DataContext is not OptionCardModel card) return;
        if (e.Key == Key.Enter)
        {
            card.CommitValue();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape discards the typed text and leaves add mode without committing it.
            card.NewValueText = string.Empty;
            card.IsAddingValue = false;
            e.Handled = true;
        }
    }

    private void OnPutBack(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The Tag holds the code handed to PutBack; OnLeaveOut passes the same kind of Tag to
        // LeaveOut.
        if (Model is { } model && (sender as Control)?.Tag is string code)
            model.PutBack(code);
    }

    private void OnLeaveOut(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Model is { } model && (sender as Control)?.Tag is string code)
            model.LeaveOut(code);
    }
}
