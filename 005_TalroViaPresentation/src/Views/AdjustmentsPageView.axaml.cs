using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Views
{
    public sealed partial class AdjustmentsPageView : UserControl
    {
        public AdjustmentsPageView()
        {
            // Must run before any FindControl call; the named borders exist only once the XAML is
            // loaded.
            AvaloniaXamlLoader.Load(this);

            void SetMode(bool isList)
            {
                // Replace swaps the whole class list, so "active" is never left on both borders.
                if (this.FindControl<Border>("PART_ListMode") is { } l)
                    l.Classes.Replace(isList ? new System.Collections.Generic.List<string> { "toolbar-flat", "active" } : new System.Collections.Generic.List<string> { "toolbar-flat" });
                if (this.FindControl<Border>("PART_EntriesMode") is { } e)
                    e.Classes.Replace(isList ? new System.Collections.Generic.List<string> { "toolbar-flat" } : new System.Collections.Generic.List<string> { "toolbar-flat", "active" });
            }

            // The list mode is shown as active from the start.
            SetMode(true);
            if (this.FindControl<Border>("PART_ListMode") is { } sl)
                sl.PointerPressed += (_, _) => SetMode(true);
            if (this.FindControl<Border>("PART_EntriesMode") is { } se)
                se.PointerPressed += (_, _) => SetMode(false);
        }
    }
}
