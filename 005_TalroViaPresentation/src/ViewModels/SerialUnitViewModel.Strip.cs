using Avalonia;
using TalroVia.Application.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The status strip under the unit's code: where it is, its battery, its cover, its price and, when shown, its cost.</summary>
public sealed partial class SerialUnitViewModel
{
    private static readonly Thickness FirstCell = new(0);
    private static readonly Thickness NextCell = new(1, 0, 0, 0);

    private void BuildStrip(DeviceView open)
    {
        var device = open.Passport;
        var cells = new List<(string Key, string Value, bool Muted, string Sub, string Extra, bool Figure)>
        {
            (Localiser.Text(DeviceScreenStringKeys.StripWhere), WhereValue(device), false, string.Empty, WhereTag(open), false),
        };

        var battery = BatteryCell(device);
        cells.Add((battery.Key, battery.Value, battery.Muted, battery.Sub, battery.Extra, !battery.Muted));
        var warranty = WarrantyCell(device);
        cells.Add((warranty.Key, warranty.Value, warranty.Muted, warranty.Sub, warranty.Extra, false));

        // A unit with no price of its own reads "nothing" rather than a zero.
        cells.Add(device.Price is { } price
            ? (Localiser.Text(DeviceScreenStringKeys.StripPrice), Formatter.Amount(price), false,
                device.MinPrice is { } floor ? Localiser.Text(DeviceScreenStringKeys.StripLowest) + " " + Formatter.Amount(floor) : string.Empty,
                string.Empty, true)
            : (Localiser.Text(DeviceScreenStringKeys.StripPrice), Localiser.Text(SerialPageStringKeys.Nothing), true, string.Empty, string.Empty, false));

        // The cost is shown only where the role may see it.
        if (open.ShowsCost)
        {
            cells.Add(device.Cost is { } cost
                ? (Localiser.Text(DeviceScreenStringKeys.StripCost), Formatter.Amount(cost), false, string.Empty,
                    device.CostCarriedOver ? Localiser.Text(DeviceScreenStringKeys.StripCostCarried) : string.Empty, true)
                : (Localiser.Text(DeviceScreenStringKeys.StripCost), Localiser.Text(SerialPageStringKeys.Nothing), true, string.Empty, string.Empty, false));
        }

        for (var index = 0; index < cells.Count; index++)
        {
            var cell = cells[index];
            Strip.Add(new DeviceStripCell(cell.Key, cell.Value, cell.Muted, cell.Sub, cell.Extra, index == 0 ? FirstCell : NextCell, cell.Figure));
        }
    }
}
