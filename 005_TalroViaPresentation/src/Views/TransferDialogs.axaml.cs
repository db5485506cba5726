using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The two-step Cancel flow (step 1 = required written reason, step 2 = consequence +
/// irreversibility). It binds the per-document <see cref="TransferDocumentViewModel"/> and
/// carries the Cancel-Transfer licence-feature gate. The dialog body and its wiring are
/// DEFINED in <c>TransferDialogs.axaml</c>; this code-behind keeps only the click read-outs.
/// </summary>
[EditionFeature(Feature.CancelTransfer)]
public sealed partial class TransferDialogs : UserControl
{
    public TransferDialogs() => InitializeComponent();

    /// <summary>The document the step-1 reason field and the step-2 page are bound to.</summary>
    private TransferDocumentViewModel? Model => DataContext as TransferDocumentViewModel;

    /// <summary>Back out of step 1 and close the Cancel flow.</summary>
    private void OnCancelBack(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    /// <summary>Step 1 → Step 2.</summary>
    private void OnCancelNext(object? sender, RoutedEventArgs e) => Model?.CancelNext();

    /// <summary>Step 1 → Step 2 on Enter in the focused reason <see cref="TextBox"/>.</summary>
    /// <remarks>
    /// Only a modifier-free Enter is consumed (marked Handled); any other key or chord
    /// passes through untouched.
    /// </remarks>
    private void OnReasonKeyDown(object? sender, KeyEventArgs e)
    {
        // Shift+Enter, Ctrl+Enter and other chords fall through to the TextBox and surrounding
        // handlers; AcceptsReturn is False, so a bare Enter never inserts a line break and only
        // advances.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;

        // Marked handled before advancing so the same Enter does not bubble to the footer or the
        // step-2 dialog and trigger a second action there.
        e.Handled = true;
        // Null when DataContext is not the document view model, so the key does nothing.
        Model?.CancelNext();
    }
}
