using TalroVia.Application.Onboarding;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The shop record's first names, spoken in the current interface language.
/// </summary>
public sealed class LocalisedOnboardingShopNames : IOnboardingShopNames
{
    /// <summary>The localiser the names are read through.</summary>
    private readonly ILocaliser localiser;

    /// <summary>Takes the localiser the names are read through.</summary>
    public LocalisedOnboardingShopNames(ILocaliser localiser)
    {
        // Rejects a null localiser at construction, so the name getters never meet one.
        ArgumentNullException.ThrowIfNull(localiser);
        // Names are read on each access rather than cached, so a change of language shows up at
        // the next read.
        this.localiser = localiser;
    }

    /// <summary>Speaks the current language's own shop name.</summary>
    public string ShopName => localiser.Text(FirstRunStringKeys.ShopDefaultName);

    /// <summary>Speaks the current language's own area name.</summary>
    public string LocationName => localiser.Text(FirstRunStringKeys.ShopDefaultLocation);

    /// <summary>Speaks the current language's own tax register.</summary>
    public string RegisterName => localiser.Text(FirstRunStringKeys.ShopDefaultRegister);
}
