using Avalonia;
using Avalonia.Controls;

namespace TalroVia.Presentation.Infrastructure.Help;

/// <summary>
/// The help search key a page carries (for example <c>ctx:NumberingPage</c>), set in a layout as
/// <c>help:HelpSearch.Key</c> and inherited by the controls inside the page.
/// </summary>
public sealed class HelpSearch
{
    /// <summary>The key of the help the page's context opens.</summary>
    public static readonly AttachedProperty<string?> KeyProperty =
        AvaloniaProperty.RegisterAttached<HelpSearch, Control, string?>("Key", inherits: true);

    private HelpSearch()
    {
    }

    public static string? GetKey(Control element) => element.GetValue(KeyProperty);

    public static void SetKey(Control element, string? value) => element.SetValue(KeyProperty, value);
}
