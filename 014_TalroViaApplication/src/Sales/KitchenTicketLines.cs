using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Reading the printed-ticket settings once per print, so every part of the ticket sees the same answer.
/// </summary>
[EditionFeature(Feature.KitchenTicket)]
public sealed record KitchenTicketOptions(
    KitchenQuantitySize QuantitySize, bool ShowsRoundTimeServer, bool ShowsOrderNumber)
{
    /// <summary>The printed ticket as a sheet leaves the factory.</summary>
    public static KitchenTicketOptions Shipped { get; } = new(
        KitchenQuantitySize.Large, ShowsRoundTimeServer: true, ShowsOrderNumber: true);

    /// <summary>The stored token for a size.</summary>
    public static string TokenOf(KitchenQuantitySize size)
        => size == KitchenQuantitySize.ExtraLarge ? "extra_large" : "large";

    /// <summary>Reading a stored token back; anything unknown falls to the large size, which breaks nothing.</summary>
    public static KitchenQuantitySize SizeOf(string token)
        => string.Equals(token, "extra_large", StringComparison.Ordinal)
            ? KitchenQuantitySize.ExtraLarge
            : KitchenQuantitySize.Large;

    /// <summary>Reading all three from the settings, in the given scope.</summary>
    public static KitchenTicketOptions Read(ISettingsService settings, SettingScopeContext scope)
    {
        // Scope is passed through unchecked; only the settings service is required to be present.
        ArgumentNullException.ThrowIfNull(settings);
        // All three settings are read together here, so every part of one ticket print sees the
        // same values even if a setting changes midway.
        return new KitchenTicketOptions(
            SizeOf(settings.Effective(SettingsCatalog.KitchenTicketQuantitySize, scope).Value),
            settings.Effective(SettingsCatalog.KitchenTicketShowsRoundTimeServer, scope).Value,
            settings.Effective(SettingsCatalog.KitchenTicketShowsOrderNumber, scope).Value);
    }
}

/// <summary>
/// One line a ticket carries: name, quantity as printed, the summed units, and the note.
/// </summary>
[EditionFeature(Feature.KitchenTicket)]
public sealed record KitchenTicketLine(string Name, string Quantity, decimal Units, string? Note = null);
