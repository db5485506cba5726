/*
 * Builds Avalonia controls in code, each binding its properties by name to whatever data context
 * it is given. Title and Subtitle show one bound string each, while DateField wraps a fixed-width,
 * left-aligned date picker in a labelled form field. Bindings resolve by name at runtime, so a
 * renamed data property leaves the control empty instead of failing to compile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

public sealed partial class DeviceFactsEditorView : UserControl
{

    private static class Templates
    {
        public static Control Title()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            return text;
        }

        public static Control Subtitle()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            return text;
        }

        public static Control DateField()
        {
            var field = new FormField();
            field.Bind(FormField.LabelProperty, new Binding("Label"));
            field.Bind(FormField.HintProperty, new Binding("Hint"));
            field.Bind(FormField.MessageProperty, new Binding("Message"));

            var picker = new DatePickerBox();
            field.Content = picker;
            picker.Width = 260d;
            picker.HorizontalAlignment = HorizontalAlignment.Left;
            picker.Bind(DatePickerBox.RuleProperty, new Binding("Rule"));
            // Text and Date are both two-way, so typed text and a picked date each write back to
            // the data context.
            picker.Bind(DatePickerBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
            picker.Bind(DatePickerBox.SelectedDateProperty, new Binding("Date") { Mode = BindingMode.TwoWay });
            picker.Bind(DatePickerBox.PlaceholderProperty, new Binding("Placeholder"));
            // The picker's accessible name reuses the visible Label.
            picker.Bind(DatePickerBox.AccessibleNameProperty, new Binding("Label"));
            picker.Bind(DatePickerBox.CalendarLabelProperty, new Binding("CalendarLabel"));
            return field;
        }
    }
}
