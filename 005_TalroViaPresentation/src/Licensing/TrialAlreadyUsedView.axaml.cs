using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The license screen shown when this person's free trial has already been used: it tells
/// them so and offers WhatsApp support or signing in with a different account.
/// </summary>
[EditionFeature(Feature.TrialAlreadyUsedScreen)]
public sealed partial class TrialAlreadyUsedView : UserControl
{
    /// <summary>
    /// Resolves the view model from the container; a null argument throws before anything is bound.
    /// </summary>
    public TrialAlreadyUsedView(TrialAlreadyUsedViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // DataContext is set before InitializeComponent so the compiled bindings find the view
        // model on first load.
        DataContext = viewModel;
        InitializeComponent();
    }

    private TrialAlreadyUsedViewModel Model => (TrialAlreadyUsedViewModel)DataContext!;

    /// <summary>
    /// The returned bool is not used here; ObserveAndRethrow keeps a failing launch from going
    /// unobserved.
    /// </summary>
    private void OnWhatsApp(object? sender, RoutedEventArgs e)
        => ViewTasks.ObserveAndRethrow(Model.OpenWhatsAppAsync());

    private void OnUseDifferentAccount(object? sender, RoutedEventArgs e) => Model.UseDifferentAccount();
}
