using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The parts of reading a device the two screens share, so a serial and an IMEI decide the same
/// way wherever they are asked about and a device known under either number keeps its one name.
/// </summary>
[EditionFeature(Feature.GoodsReceiving)]
internal static class DeviceScreenWords
{
    /// <summary>The kind a code is judged as on this screen: a code given as a serial that reads
    /// as an IMEI counts as an IMEI, and any other passes as what it says it is.</summary>
    internal static DeviceCodeKind KindOf(DeviceCode code) =>
        code.Kind == DeviceCodeKind.SerialNumber && DeviceCodes.KindOf(code.Code) == DeviceCodeKind.Imei
            ? DeviceCodeKind.Imei
            : code.Kind;

    /// <summary>The codes a device is known under, with the serial standing in when there are
    /// none.</summary>
    internal static IReadOnlyList<DeviceCode> CodesOf(IReadOnlyList<DeviceCode> codes, string serialNo) =>
        codes is [_, ..] ? codes : [new DeviceCode(serialNo, DeviceCodes.KindOf(serialNo))];

    /// <summary>
    /// Carried as the value typed so the clerk meets the same identifier that was read, not a copy
    /// normalised into another format; the IMEI stands in for the device when there is one.
    /// </summary>
    internal static DeviceCode DisplayCode(IReadOnlyList<DeviceCode> codes)
    {
        foreach (var code in codes)
            if (KindOf(code) == DeviceCodeKind.Imei)
                return code;

        // With no IMEI the first code is shown; an empty list throws here, so callers pass at
        // least one code, as CodesOf ensures.
        return codes[0];
    }

    /// <summary>The word a device's current state reads as.</summary>
    internal static ResourceKey StateKey(SerialState state) => state switch
    {
        SerialState.Sold => SerialPageStringKeys.StateSold,
        SerialState.ToCheck => SerialPageStringKeys.StateToCheck,
        SerialState.WrittenOff => SerialPageStringKeys.StateWrittenOff,
        SerialState.InRepair => DeviceScreenStringKeys.ChipWithSupplier,
        SerialState.ReturnedToSupplier => DeviceScreenStringKeys.ChipReturnedToSupplier,
        _ => SerialPageStringKeys.StateInStock,
    };

    /// <summary>
    /// How a state reads on a screen that counts them: in stock in the green, damaged as a
    /// warning, written off as danger, a repair as information and the rest neutral.
    /// </summary>
    internal static StatusTone ToneOf(SerialState state) => state switch
    {
        SerialState.InStock => StatusTone.Positive,
        SerialState.ToCheck => StatusTone.Warn,
        SerialState.WrittenOff => StatusTone.Danger,
        SerialState.InRepair => StatusTone.Info,
        _ => StatusTone.Neutral,
    };

    /// <summary>
    /// The parent name a variant's row is keyed under plus the tail that tells its sizes apart.
    /// </summary>
    internal static (string Name, string Size) NameOf(string productName, string parentName, string variantLabel)
    {
        // With no parent the product stands alone under its own name and has no size tail.
        if (parentName.Length == 0)
            return (productName, string.Empty);

        // A given variant label wins; otherwise the size is what follows the parent name, such as
        // "Phone 128 GB" under "Phone" giving "128 GB", and a name that does not start with the
        // parent gives no size.
        var size = variantLabel.Length > 0 ? variantLabel
            : productName.StartsWith(parentName, StringComparison.Ordinal) ? productName[parentName.Length..].Trim()
            : string.Empty;

        return (parentName, size);
    }
}
