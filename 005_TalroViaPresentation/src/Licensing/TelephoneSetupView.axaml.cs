/*
 * Code-behind for the telephone activation screen: it sets a TelephoneSetupViewModel as its
 * DataContext and passes Enter, Escape and button clicks on to it, handing each asynchronous call
 * to Observe rather than awaiting it.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// Activation by telephone: the code to read aloud, the support contact, and the means to
/// accept the reply.
/// </summary>
[EditionFeature(Feature.LicenceSettings)]
public sealed partial class TelephoneSetupView : UserControl
{
    /// <summary>
    /// The cast expects the view model set by the model constructor; any other DataContext type
    /// makes it throw.
    /// </summary>
    private TelephoneSetupViewModel Model => (TelephoneSetupViewModel)DataContext!;

    public TelephoneSetupView(TelephoneSetupViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        DataContext = model;
    }

    // XAML-preview constructor.
    public TelephoneSetupView() => InitializeComponent();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Setting Handled stops the key from also reaching other handlers further along the
            // route.
            e.Handled = true;
            Observe(Model.ActivateAsync());
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Model.Back();
        }
    }

    private void OnActivate(object? sender, RoutedEventArgs e) => Observe(Model.ActivateAsync());

    private void OnBack(object? sender, RoutedEventArgs e) => Model.Back();

    private void OnWhatsApp(object? sender, RoutedEventArgs e) => Observe(Model.OpenWhatsAppAsync());

    private void OnCopyNumber(object? sender, RoutedEventArgs e) => Observe(Model.CopyNumberAsync());

    private void OnCopyCode(object? sender, RoutedEventArgs e) => Observe(Model.CopyCodeAsync());

    /// <summary>
    /// The handlers return without awaiting, so this is where faults from the view model's tasks
    /// are taken up.
    /// </summary>
    private static void Observe(Task task) => ViewTasks.ObserveAndRethrow(task);
}
