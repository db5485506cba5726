using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The monthly attendance register: one row of day marks and totals
/// per employee, with month navigation and a legend.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed partial class AttendanceRegisterView : UserControl
{
    public AttendanceRegisterView() => InitializeComponent();

    /// <summary>
    /// Null until a register view model is set as DataContext, so each handler below does nothing
    /// before binding.
    /// </summary>
    private AttendanceRegisterViewModel? Model =>
        DataContext as AttendanceRegisterViewModel;

    private void OnPrevious(object? sender, RoutedEventArgs e) =>
        Model?.GoPrevious();

    private void OnNext(object? sender, RoutedEventArgs e) =>
        Model?.GoNext();

    private void OnCell(object? sender, RoutedEventArgs e)
    {
        // Day buttons share this handler; the clicked cell comes from the button's own
        // DataContext, and anything else is ignored.
        if ((sender as Control)?.DataContext
            is not AttendanceRegisterCellViewModel issue)
        {
            return;
        }

        Model?.OpenDay(issue);
    }
}
