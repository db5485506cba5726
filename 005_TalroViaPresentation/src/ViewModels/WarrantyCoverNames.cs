using System;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The name a warranty cover is shown by wherever it is printed or listed: the name the shop gave
/// it, trimmed, or the plain word for a cover when the shop left it blank.
/// </summary>
public static class WarrantyCoverNames
{
    public static string Of(ILocaliser localiser, string? name)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return string.IsNullOrWhiteSpace(name) ? localiser.Text(WarrantyStringKeys.ColumnCover) : name.Trim();
    }
}
