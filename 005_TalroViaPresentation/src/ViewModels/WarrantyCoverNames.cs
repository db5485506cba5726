using System;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The name a warranty cover is shown by wherever it is printed or listed: the name the shop gave
/// it, trimmed, the brand warranty's own words for the plain brand cover, or the plain word for a
/// cover when the shop left it blank.
/// </summary>
public static class WarrantyCoverNames
{
    public static string Of(ILocaliser localiser, string? name)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        if (string.IsNullOrWhiteSpace(name)) return localiser.Text(WarrantyStringKeys.ColumnCover);
        return name.Trim() == TalroVia.Application.Inventory.DeviceWarranty.BrandWarrantyKey ? localiser.Text(DeviceWarrantyStringKeys.BrandName) : name.Trim();
    }
}
