/*
 * Routes the loan form's cancel and give events to a GiveLoanViewModel taken from DataContext;
 * when the context is anything else, both handlers do nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>Form for giving a staff member a loan.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed partial class GiveLoanView : UserControl
{
    public GiveLoanView()
    {
        InitializeComponent();
    }

    private GiveLoanViewModel? Model => DataContext as GiveLoanViewModel;

    private void OnCancel(object? sender, RoutedEventArgs e)
        => Model?.Cancel();

    private void OnGive(object? sender, RoutedEventArgs e)
    {
        // Read once so the null check and SaveAsync use the same model, even if DataContext
        // changes in between.
        var model = Model;
        if (model is not null) PayViewTasks.Observe(model.SaveAsync());
    }
}
