using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Variants)]
public sealed partial class VariantAttributeValuesView : UserControl
{
    /// <summary>
    /// Escape in the inline-add field cancels the entry. When this is true, Escape with
    /// NOTHING typed is left unhandled so it also escapes the whole row; when false,
    /// Escape with nothing typed just dismisses the entry.
    /// </summary>
    public static readonly StyledProperty<bool> EscapeLeavesWhenEmptyProperty =
        AvaloniaProperty.Register<VariantAttributeValuesView, bool>(
            nameof(EscapeLeavesWhenEmpty), false);

    public bool EscapeLeavesWhenEmpty
    {
        get => GetValue(EscapeLeavesWhenEmptyProperty);
        set => SetValue(EscapeLeavesWhenEmptyProperty, value);
    }

    public VariantAttributeValuesView()
    {
        InitializeComponent();
    }

    private void OnNewValueKeyDown(object? sender, KeyEventArgs e)
    {
        // Modified keys such as Shift+Enter are left alone, so only a bare Enter commits and a
        // bare Escape cancels; without a matching view model there is nothing to act on.
        if (e.KeyModifiers != KeyModifiers.None
            || DataContext is not TalroVia.Presentation.ViewModels.VariantAttributeViewModel vm)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Marked handled before the commit runs, so Enter does not bubble further while the
            // save is still pending.
            ViewTasks.Observe(vm.CommitNewValueAsync());
        }
        else if (e.Key == Key.Escape
                 && (!EscapeLeavesWhenEmpty || vm.NewValueText.Length > 0))
        {
            // Escape is the keyboard way out of the attribute/value column pair.
            // When nothing is typed AND the host opted in, it is left to bubble up;
            // otherwise it just cancels the entry.
            e.Handled = true;
            // Escape reaches here only when the host did not opt in or text is typed, so
            // cancelling never swallows the empty-field Escape a host asked to pass on.
            vm.CancelNewValue();
        }
    }
}
