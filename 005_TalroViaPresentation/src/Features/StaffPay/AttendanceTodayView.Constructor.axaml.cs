using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using global::System.Runtime.CompilerServices;

using TalroVia.Core.Editions;
namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// "Attendance Today" panel showing staff attendance for today.
///
/// Marked with <see cref="EditionFeatureAttribute"/> = StaffPay, so it is only
/// available in editions that include the staff pay feature.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed partial class AttendanceTodayView : UserControl
{
    /// <summary>
    /// Parameterless constructor so the view can be created from XAML and by the designer; the
    /// edition gate sits on the class attribute, not here.
    /// </summary>
    public AttendanceTodayView()
    {
        // Loads the compiled XAML and wires named controls; must run before any control field is
        // touched.
        InitializeComponent();
    }
}
