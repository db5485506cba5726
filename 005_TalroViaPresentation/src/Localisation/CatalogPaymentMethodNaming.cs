using System;
using TalroVia.Application.Payments;
using TalroVia.Domain.Payments;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The presentation naming rule for a payment method: the shop's own typed name, else the
/// catalogue text for the method's key in the current language, else the method's code,
/// else its name key.
/// </summary>
public sealed class CatalogPaymentMethodNaming : IPaymentMethodNaming
{

    /// <summary>
    /// Supplies the current language and the text for a key in it.
    /// </summary>
    private readonly ILocaliser localiser;
    /// <summary>
    /// Loaded per language to test whether a key has text before the localiser is asked.
    /// </summary>
    private readonly ICatalogSource catalogs;

    /// <exception cref="ArgumentNullException">A required collaborator is <see langword="null" />.</exception>
    public CatalogPaymentMethodNaming(ILocaliser localiser, ICatalogSource catalogs)
    {
        // Both collaborators are used on every NameOf, so a null fails at construction rather than
        // later.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(catalogs);
        this.localiser = localiser;
        this.catalogs = catalogs;
    }

    /// <summary>
    /// The method's display name in the current language.
    /// </summary>
    public string NameOf(PaymentMethod method)
    {
        ArgumentNullException.ThrowIfNull(method);

        // A typed shop name wins over any catalogue text; an empty or blank name falls through.
        if (!string.IsNullOrWhiteSpace(method.CustomName))
        {
            return method.CustomName;
        }

        // Not every method has a string key, so this can be empty.
        ResourceKey? key = PaymentStringKeys.Method(method);
        // Ask the localiser only when the current language's catalogue holds the key.
        if (key.HasValue && this.catalogs.Load(localiser.Language).TryGet(key.Value, out _))
        {
            return this.localiser.Text(key.Value);
        }

        // With no usable text, the code is used; if it is empty, the name key itself is returned.
        return method.Code.Length > 0 ? method.Code : method.NameKey;
    }
}
