namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One option of a format setting (a currency presentation, a date pattern, a separator…): the value stored,
/// its name and a sample drawn in that format, empty when the option has nothing to show.
/// </summary>
public sealed record FormatChoiceViewModel(string Value, string Name, string Preview)
{
    /// <summary>Whether the option has a sample to show beside its name.</summary>
    public bool HasPreview => Preview.Length > 0;
}
