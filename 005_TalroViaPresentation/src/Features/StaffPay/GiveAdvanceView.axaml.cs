/*
 * Code-behind whose buttons forward to the view model in DataContext: cancel calls Cancel, and
 * give starts SaveAsync and passes the task to PayViewTasks.Observe instead of awaiting it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.PayRoll)]
public sealed partial class GiveAdvanceView : UserControl
{
    public GiveAdvanceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read on each access, so it is null when DataContext is unset or of another type, and both
    /// handlers then do nothing.
    /// </summary>
    private GiveAdvanceViewModel? Model => DataContext as GiveAdvanceViewModel;

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Model?.Cancel();
    }

    private void OnGive(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            PayViewTasks.Observe(model.SaveAsync());
        }
    }
}
