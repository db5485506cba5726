namespace TalroVia.Application.Settings;

/// <summary>
/// The stored encodings of the invoice-layout settings.
/// </summary>
/// <remarks>
/// Held in one place so every reader of these settings agrees on the stored values.
/// </remarks>
public static class InvoiceDesignTokens
{
    /// <summary>The shipped design.</summary>
    public const string Standard = "standard";

    /// <summary>The compact layout.</summary>
    public const string Compact = "compact";

    /// <summary>Every design the build knows, in the order the choice is offered.</summary>
    public static IReadOnlyList<string> Designs { get; } = [Standard, Compact];

    /// <summary>
    /// The stored setting ids this feature owns.
    /// </summary>
    public static IReadOnlyList<string> OwnedSettingIds { get; } =
    [
        "invoice.design",
        "invoice.show_logo",
        "invoice.save_folder",
    ];
}
