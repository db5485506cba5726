using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The licence activation dialog: each button and key is handed to its
/// <see cref="ActivateLicenceViewModel"/>.
/// </summary>
[EditionFeature(Feature.EditionChange)]
public partial class ActivateLicenceSurface : ModalSurface
{
    /// <summary>
    /// The licence activation dialog itself; it holds no state, so every handler is a no-op until
    /// an ActivateLicenceViewModel is set as its data context.
    /// </summary>
    public ActivateLicenceSurface()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The dialog over its model; a dismiss request (Escape, the scrim) goes to the model as well.
    /// </summary>
    public ActivateLicenceSurface(ActivateLicenceViewModel model) : this()
    {
        ArgumentNullException.ThrowIfNull(model);
        DataContext = model;
        AddHandler(ModalHost.DismissRequestedEvent, OnDismissRequested);
    }

    /// <summary>
    /// Dismissal steps back one level like the Escape key, leaving the phone route before it closes
    /// the window, and is marked handled so it goes no further.
    /// </summary>
    private void OnDismissRequested(object? sender, RoutedEventArgs e)
    {
        Model?.Escape();
        e.Handled = true;
    }

    private ActivateLicenceViewModel? Model => DataContext as ActivateLicenceViewModel;

    /// <summary>
    /// Async void suits an event handler, but any exception from the model escapes to the UI
    /// dispatcher rather than to a caller.
    /// </summary>
    private async void OnWhatsApp(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.OpenWhatsAppAsync().ConfigureAwait(true);
        }
    }

    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.CopyNumberAsync().ConfigureAwait(true);
        }
    }

    private async void OnCheckNow(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.CheckNowAsync().ConfigureAwait(true);
            // The button is disabled while the check runs, which takes the keyboard out of the
            // dialog; it is handed back so Escape still reaches the dialog.
            (sender as Control)?.Focus();
        }
    }

    /// <summary>
    /// Close goes through Escape too, so from the phone route the button reads Back and returns to
    /// the first body.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Model?.Escape();

    private async void OnSubmitPhone(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.SubmitPhoneAsync().ConfigureAwait(true);
        }
    }

    private async void OnCopyCode(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.CopyCodeAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Enter in the response field hands the answer to the model — but only while that field is in
    /// play, so a keyboard navigating the first body can never trigger the phone route by accident.
    /// </summary>
    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter
            || Model is not { IsByPhone: true } model)
        {
            return;
        }

        // Marked handled before the await, so the key is consumed even when the model declines to
        // submit.
        e.Handled = true;
        await model.SubmitPhoneAsync().ConfigureAwait(true);
    }
}
