using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CustomerAccounts)]
internal static class CustomerNames
{
    /// <summary>Never &quot;missing&quot; - a customer always has a name or number, because the page has to
    /// show *someone*, and "customer #4f2a…" helps neither the cashier nor the shopkeeper.</summary>
    internal static string Of(Customer customer)
    {
        // Fallback order is Name, then NameUrdu, then the typed primary phone, then Code; an empty
        // Name counts as absent, so only a non-empty value is returned.
        if (customer.Name.Length > 0)
        {
            return customer.Name;
        }

        if (customer.NameUrdu.Length > 0)
        {
            return customer.NameUrdu;
        }

        // Code is reached only when there is no primary phone.
        return customer.PrimaryPhone?.Typed ?? customer.Code;
    }
}
