/*
 * Passes the register's previous, next and cell clicks to the view model in the DataContext, and
 * does nothing while that is not an AttendanceRegisterViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Code-behind for the Attendance register.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed partial class AttendanceRegisterView : UserControl
{
    /// <summary>
    /// Initialises a new <see cref="AttendanceRegisterView"/>.
    /// </summary>
    public AttendanceRegisterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read again on every access, so handlers follow DataContext changes.
    /// </summary>
    private AttendanceRegisterViewModel? Model => DataContext as AttendanceRegisterViewModel;

    private void OnPrevious(object sender, RoutedEventArgs e) => Model?.GoPrevious();

    private void OnNext(object sender, RoutedEventArgs e) => Model?.GoNext();

    private void OnCell(object sender, RoutedEventArgs e)
    {
        // The clicked control's own DataContext names the cell, and clicks from controls bound to
        // anything else are ignored.
        if (sender is Control { DataContext: AttendanceRegisterCellViewModel cell })
        {
            Model?.OpenDay(cell);
        }
    }
}
