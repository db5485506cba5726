using TalroVia.Application.Inventory;
using TalroVia.Application.Catalog;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Sales;

/// <summary>
/// The per-finalisation business rules that pZ.5 deferred to pZ.7.
/// <para>
/// The back-office pages already enforce all three; until now the page merely
/// read <c>Effective</c> from the cached settings and handed the result to
/// <see cref="IFinalisationGate"/>, which treated an unset preference as
/// "no limit". Nothing enforced them on the refund or the physical return, and
/// nothing held the values constant across one finalisation.
/// </para>
/// <para>
/// A delegate read on every finalisation would do both: pZ.5's note requires a
/// read at finalisation start with an immutable snapshot handed to the gate,
/// and these are settings people change without closing the session. They are
/// closures rather than values so a change made in the back office takes effect
/// on the next finalisation without restarting the shop.
/// </para>
/// </summary>
public sealed class FinalisationRules
{
    public FinalisationRules(
        Func<NegativeStockPolicy> negativeStock,
        Func<Guid, FinalisationCreditRule?> creditFor,
        Func<string>? country = null,
        Func<int>? returnWindowDays = null,
        IProductAvailability? productAvailability = null)
    {
        // Stock policy and credit lookup have no default, so both are required; the other three
        // may be omitted.
        ArgumentNullException.ThrowIfNull(negativeStock);
        ArgumentNullException.ThrowIfNull(creditFor);

        ProductAvailability = productAvailability;
        NegativeStock = negativeStock;
        CreditFor = creditFor;
        // With no country supplied, the country reads as empty on every finalisation.
        Country = country ?? (() => string.Empty);
        // 0 is the same default this shop has always had, and the one pZ.5's
        // scenarios assume: deferral must be ASKED FOR, so a register that never
        // reads these preferences can never finish a sale outstanding.
        ReturnWindowDays = returnWindowDays ?? (() => 0);
    }

    /// <summary>
    /// Determines whether each finalized line TRACKS STOCK — the input to the
    /// no-physical-dispatch kinds. <see langword="null"/> keeps the
    /// conservative earlier behaviour (every line stocked) used by the focused
    /// unit tests.
    /// </summary>
    public IProductAvailability? ProductAvailability { get; }

    /// <summary>The selling country, for the credit limit's FX path.</summary>
    public Func<string> Country { get; }

    /// <summary>
    /// Read as a closure so each finalisation sees the current value; the default is 0.
    /// </summary>
    public Func<int> ReturnWindowDays { get; }
    public Func<NegativeStockPolicy> NegativeStock { get; }
    /// <summary>
    /// Returns null for a customer with no credit rule to apply.
    /// </summary>
    public Func<Guid, FinalisationCreditRule?> CreditFor { get; }
}

/// <summary>The credit question for one finalisation, read once at start.</summary>
public readonly record struct FinalisationCreditRule(CreditTerms Terms, CreditBreachPolicy BusinessDefault);
