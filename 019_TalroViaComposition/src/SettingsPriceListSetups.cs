using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.PrintPriceLists;

namespace TalroVia.Composition;

/// <summary>The signed-in user's price-list print setups, read and written
/// through the settings service as a per-user preference. No signed-in user,
/// a stored value that is not text, and a write the service refuses are all
/// the empty or false answer.</summary>
[EditionFeature(Feature.PurchaseAutomation)]
public sealed class SettingsPriceListSetups : IPriceListSetups
{
    private readonly SettingsService settings;
    private readonly Func<Guid?> user;

    public SettingsPriceListSetups(SettingsService settings, Func<Guid?> user)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.user = user ?? throw new ArgumentNullException(nameof(user));
    }

    public IReadOnlyList<PriceListSetup> Read()
    {
        // The user delegate is asked again on every call, so a sign-out between calls is seen at
        // once.
        if (user() is not { } subject)
        {
            return Array.Empty<PriceListSetup>();
        }
        SettingValue? stored = settings.StoredAt(
            new SettingKey(SettingsCatalog.PriceListPrintSetups.Id, SettingScope.User, subject));
        // A stored value of any other kind reads as no setups instead of failing.
        if (stored is not { } value || value.Kind != SettingValueKind.Text)
        {
            return Array.Empty<PriceListSetup>();
        }
        return PriceListSetupCodec.Parse(value.AsText());
    }

    public bool Write(IReadOnlyList<PriceListSetup> setups)
    {
        ArgumentNullException.ThrowIfNull(setups);
        // False without a signed-in user, and the codec is not run in that case.
        return user() is { } subject
            && settings.SetOwnPreference(
                subject,
                SettingsCatalog.PriceListPrintSetups,
                PriceListSetupCodec.Serialise(setups));
    }
}
