using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Returns &amp; refunds settings.
///
/// The only code-behind here is the "Enter adds the reason" wiring. It is attached to each add-row grid
/// but only acts when the keypress comes from that row's reason box (or something inside it). It fires
/// the add command directly rather than relying on a button Click, because an Enter keypress on the
/// textbox doesn't synthesise one.
/// </summary>
public sealed partial class ReturnsPageView : UserControl
{
    public ReturnsPageView(ReturnsPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        WireEnter();
    }

    // Design-time constructor (XAML previewer).
    public ReturnsPageView() : base()
    {
        InitializeComponent();
        // With no view model set here, the handler returns early.
        WireEnter();
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReturnsPageViewModel model)
            ViewTasks.Observe(model.SaveAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => (DataContext as ReturnsPageViewModel)?.Cancel();

    private void WireEnter()
    {
        // `AddHandler` with `handledEventsToo: false` so keypresses already handled elsewhere are ignored.
        AddReasonRow.AddHandler(InputElement.KeyDownEvent, OnAddRowKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddSupplierRow.AddHandler(InputElement.KeyDownEvent, OnAddRowKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    private void OnAddRowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.Handled || this.DataContext is not ReturnsPageViewModel vm || e.Source is not Avalonia.Visual source)
        {
            return;
        }

        // Only the two rows carry this handler, so any sender that is not the reasons row is the
        // supplier row.
        var isReasons = sender == AddReasonRow;
        var editor = isReasons ? vm.Reasons : vm.SupplierReasons;
        var box = isReasons ? NewReason : NewSupplierReason;
        // Enter is left unhandled when nothing can be added or when it comes from elsewhere in the
        // row, so it keeps routing to other handlers.
        if (!editor.CanAdd || (source != box && !box.IsVisualAncestorOf(source)))
        {
            return;
        }

        // The key is marked handled even when the command refuses to run, so it stops bubbling
        // past this row.
        e.Handled = true;
        if (editor.AddCommand.CanExecute(null))
        {
            editor.AddCommand.Execute(null);
        }
    }
}
