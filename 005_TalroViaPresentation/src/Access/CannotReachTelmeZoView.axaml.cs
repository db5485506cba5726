/*
 * Displays the cannot-reach page and passes each button click to its view model. The retry,
 * WhatsApp and copy-number handlers start asynchronous work, which goes to
 * ViewTasks.ObserveAndRethrow with a path label. Switching accounts runs synchronously.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Access;

public sealed partial class CannotReachTelmeZoView : UserControl
{
    public CannotReachTelmeZoView(CannotReachTelmeZoViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        DataContext = viewModel;
        InitializeComponent();
    }

    private CannotReachTelmeZoViewModel Model => (CannotReachTelmeZoViewModel)DataContext!;

    private void OnTryNow(object? sender, RoutedEventArgs e) => Observe(Model.TryNowAsync());

    private void OnUseDifferentAccount(object? sender, RoutedEventArgs e) => Model.UseDifferentAccount();

    private void OnWhatsApp(object? sender, RoutedEventArgs e) => Observe(Model.OpenWhatsAppAsync());

    private void OnCopyNumber(object? sender, RoutedEventArgs e) => Observe(Model.CopyNumberAsync());

    /// <summary>
    /// Event handlers return void, so the returned task is passed on here rather than awaited.
    /// </summary>
    private static void Observe(System.Threading.Tasks.Task task) =>
        ViewTasks.ObserveAndRethrow(task, "/_/src/Presentation/Access/CannotReachTelmeZoView.axaml.cs");
}
