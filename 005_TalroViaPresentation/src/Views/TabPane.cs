using Avalonia.Data.Converters;

namespace TalroVia.Presentation.Views;

/// <summary>The tab-pane visibility rule: which content panel stays up follows the selected key.</summary>
public static class TabPane
{
    /// <summary>A content panel shows under its own key; while no key is selected, every panel shows.</summary>
    public static readonly IValueConverter Shows = new FuncValueConverter<string?, string?, bool>(
        static (selected, pane) => selected is null || string.Equals(selected, pane, StringComparison.Ordinal));
}
