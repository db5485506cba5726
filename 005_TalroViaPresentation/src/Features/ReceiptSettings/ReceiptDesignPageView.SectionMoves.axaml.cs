using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>
/// The "Design" workspace — a blueprint of the printed receipt: every printable block is a row
/// (tick to show it on the paper), and the row's button opens the block's own settings — all
/// next to a live preview.
/// </summary>
public sealed partial class ReceiptDesignPageView : UserControl
{
    // Moves the block up/down the live preview (and the emitted paper).
    private void OnMoveUp(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row it was templated for, while the view's DataContext
        // is the page view model; the move is applied only when both match, so a row from another
        // template is ignored.
        if (sender is Button { DataContext: ReceiptSectionRowViewModel row } && DataContext is ReceiptDesignPageViewModel vm)
            vm.MoveSection(row.Key, -1);
    }

    private void OnMoveDown(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ReceiptSectionRowViewModel row } && DataContext is ReceiptDesignPageViewModel vm)
            vm.MoveSection(row.Key, +1);
    }

    /// <summary>
    /// "Custom block…": prompts for a one-off line and adds it to the design.
    /// </summary>
    private async void OnAddCustomBlock(object? sender, RoutedEventArgs e)
    {
        // CanAddCustomBlock is checked again here because the click can arrive after the binding
        // has disabled the button.
        if (DataContext is not ReceiptDesignPageViewModel vm) return;
        if (!vm.CanAddCustomBlock) return;
        var text = await ReceiptCustomBlockDialog.PromptAsync(vm.AddCustomBlockAfterPreview, vm.CustomBlockCopies);
        // A cancelled or blank prompt adds nothing, so no empty block reaches the design.
        if (string.IsNullOrWhiteSpace(text)) return;
        vm.AddFreeText(text);
    }
}
