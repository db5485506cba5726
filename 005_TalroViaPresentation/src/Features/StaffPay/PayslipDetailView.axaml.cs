using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The payslip screen's thin face — the document header, the notices where the record
/// is voided, the working table, and the actions calling the page.</summary>
[EditionFeature(Feature.HumanResources)]
public sealed partial class PayslipDetailView : UserControl
{
    /// <summary>Creates the view.</summary>
    public PayslipDetailView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view holds no state of its own; with no payslip model bound, each action does nothing.
    /// </summary>
    private PayslipPageViewModel? Model => DataContext as PayslipPageViewModel;

    /// <summary>
    /// Back closes the page through the model rather than navigating directly.
    /// </summary>
    private void OnBack(object? sender, RoutedEventArgs e) => Model?.Close();

    private void OnBeginVoid(object? sender, RoutedEventArgs e) => Model?.BeginVoid();

    private void OnShare(object? sender, RoutedEventArgs e) => Model?.BeginShare();
}
