using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The shopkeeper's words for an edition and a subscription.
/// </summary>
/// <remarks>
/// One place, because the screen that tells someone their licence is locked out
/// and the screen that says what they would be unlocking must name the same
/// things - two lists of service names is how "Foodpanda" ends up spelled two
/// ways. The names are the services themselves, translated
/// through the one ILocaliser every other screen uses, and they do not appear
/// inside any sentence: the structure is translated as a whole, the facts as
/// substituted words (spec 21.6 §5c), and a word in the fact is never translated.
/// </remarks>
[EditionFeature(Feature.LicenceEnforcement)]
public static class EditionText
{
    /// <summary>Gets the name of an edition.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="localiser"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// When <paramref name="edition"/> is not one of the three (spec 21.5 §5e) - an
    /// answer for a value nobody defined would be an English fallback, which is what
    /// the localiser refuses.
    /// </exception>
    public static string Name(ILocaliser localiser, ProductEdition edition)
    {
        // Checked before the switch so a null localiser is reported even for an undefined edition.
        ArgumentNullException.ThrowIfNull(localiser);

        // Only the three defined editions have names; any other value throws instead of yielding a
        // fallback string.
        var key = edition switch
        {
            ProductEdition.TalroVia => LicenceStringKeys.EditionLite,
            ProductEdition.TalroViaBasic => LicenceStringKeys.EditionBasic,
            ProductEdition.TalroViaProfessional => LicenceStringKeys.EditionProfessional,
            _ => throw new ArgumentOutOfRangeException(
                nameof(edition), edition, "No name is defined for this edition."),
        };

        return localiser.Text(key);
    }

    /// <summary>Gets the name of a subscriber service.</summary>
    /// <exception cref="ArgumentNullException">When either argument is null.</exception>
    /// <remarks>
    /// An unknown code (spec 21.5 §5a) is named as exactly that rather than sent
    /// through the unknown-code fallback - a locked screen is where this would be
    /// marooned, with no way to renew away from it to pull a copy that knows.
    /// </remarks>
    public static string Service(ILocaliser localiser, SubscriptionClaim subscription)
    {
        // Both arguments are checked up front, because the switch reads subscription.Known before
        // the localiser is touched.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(subscription);

        // Unlike Name, an unrecognised subscription never throws: it takes the unknown-service
        // wording so a locked-out screen can still list it.
        var key = subscription.Known switch
        {
            SubscriptionCode.Fbr => LicenceStringKeys.SubscriptionFbr,
            SubscriptionCode.Pra => LicenceStringKeys.SubscriptionPra,
            SubscriptionCode.Foodpanda => LicenceStringKeys.SubscriptionFoodpanda,
            SubscriptionCode.CloudSync => LicenceStringKeys.SubscriptionCloudSync,
            _ => LicenceStringKeys.SubscriptionUnknown,
        };

        return localiser.Text(key);
    }
}
