namespace TalroVia.Domain.Catalog;

/// <summary>Who a cover is for.</summary>
public enum WarrantyCoverFor
{
    /// <summary>Everything sold with the sheet — the default.</summary>
    EveryDevice = 1,
    /// <summary>Only new devices, not second-hand ones.</summary>
    NewDevices,
    /// <summary>Only what's sold second-hand.</summary>
    UsedDevices,
}

/// <summary>Who stands behind a coverage.</summary>
public enum WarrantyCoverKind
{
    /// <summary>The shop itself.</summary>
    Shop = 1,
    /// <summary>The maker — what a months-only warranty number stood for.</summary>
    Brand,
    /// <summary>Particular parts.</summary>
    Parts,
    /// <summary>The compressor specifically.</summary>
    Compressor,
    /// <summary>Anything the shop wants printed and tracked that none of these says exactly.</summary>
    Other,
}

/// <summary>The unit a cover's length is counted in.</summary>
public enum WarrantyUnit
{
    /// <summary>Days.</summary>
    Day = 1,
    /// <summary>Months — what a months-only warranty number counts in.</summary>
    Month,
    /// <summary>Years.</summary>
    Year,
}

/// <summary>When the length starts counting.</summary>
public enum WarrantyStartRule
{
    /// <summary>The day of the sale.</summary>
    FromSale = 1,
    /// <summary>From a date someone writes in — the device's installation, which the sheet can say but the sale can't.</summary>
    FromDate,
}
