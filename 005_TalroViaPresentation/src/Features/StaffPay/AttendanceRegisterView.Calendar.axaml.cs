/*
 * Builds the attendance calendar's controls in code rather than markup: a horizontal row for a
 * week and a day cell. The day cell binds to IsSunday, IsToday, DayNumber and ShiftsText on its
 * data context, and takes its font sizes and text brush from named resources.
 */
namespace TalroVia.Presentation.Features.StaffPay;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public sealed partial class AttendanceRegisterView : UserControl
{
    private static class CalendarTemplates
    {
        /// <summary>
        /// Returns an empty StackPanel that lays out whatever children it is given side by side in
        /// one row.
        /// </summary>
        public static Control BuildWeekPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        public static Control BuildDayCell()
        {
            var border = new Border
            {
                Classes =
                {
                    "reg-day"
                },
                Height = 44
            };
            // BindClass adds the "sunday" style class to the border while IsSunday is true and
            // removes it otherwise.
            border.BindClass("sunday", new Binding("IsSunday"), null);
            border.BindClass("today", new Binding("IsToday"), null);

            var dayPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 0
            };
            border.Child = dayPanel;

            // The "+tnum" feature gives every digit the same width, so one- and two-digit day
            // numbers line up.
            var dayNumber = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DayNumber"),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFeatures = new FontFeatureCollection { FontFeature.Parse("+tnum") }
            };
            // The size comes from a resource observable rather than a fixed number, so it follows
            // the resource found for this text block and updates if that resource changes.
            dayNumber.Bind(TextBlock.FontSizeProperty, dayNumber.GetResourceObservable("BrarivanFontCaption"));
            dayPanel.Children.Add(dayNumber);

            var shiftsCount = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ShiftsText"),
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            shiftsCount.Bind(TextBlock.FontSizeProperty, shiftsCount.GetResourceObservable("BrarivanFontMicro"));
            shiftsCount.Bind(TextBlock.ForegroundProperty, shiftsCount.GetResourceObservable("BrarivanText3Brush"));
            dayPanel.Children.Add(shiftsCount);

            // The border is the cell's root, so the "reg-day", "sunday" and "today" classes style
            // the whole cell.
            return border;
        }
    }
}
