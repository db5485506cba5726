using System;
using System.Collections.Generic;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// A named bundle of components a sale adopts at sale time.
    /// </summary>
    public sealed record TaxGroup(
        Guid Uid,
        string Code,
        string Name,
        string? NameUrdu,
        TaxTreatment Treatment,
        IReadOnlyList<TaxComponent> Components,
        bool IsActive,
        bool IsArchived,
        string? LegalReference,
        long? SourceVerifiedUtc,
        TaxDefinitionOrigin Origin)
    {
        /// <summary>
        /// Whether every component in the group can be computed during invoice
        /// replay — the prerequisite for adopting it on a sale.
        /// </summary>
        /// <remarks>
        /// A group carrying a fixed-per-unit or fixed-per-document component, or a
        /// percentage component on a base the domain cannot resolve, is not
        /// computable (see <see cref="TaxComponent.IsComputable" />).
        /// </remarks>
        public bool IsComputable =>
            System.Linq.Enumerable.All(Components,
                static component => component.IsComputable);

        /// <summary>
        /// Whether this group can be adopted onto a sale now: active, not
        /// archived, fully computable, and every component itself active.
        /// </summary>
        public bool IsAdoptable =>
            IsActive
            && !IsArchived
            && IsComputable
            && System.Linq.Enumerable.All(Components,
                static component => component.IsActive);

        /// <summary>
        /// The rates of the active components that apply at the given instant.
        /// </summary>
        /// <remarks>
        /// Empty for a group without components and for the four
        /// non-<see cref="TaxTreatment.Standard" /> treatments, which override
        /// whatever components the group carries and charge no tax.
        /// </remarks>
        public IReadOnlyList<TaxRate> RatesAt(long instantUtc)
        {
            // Checking treatment before the components is what makes a ZeroRated, Exempt,
            // OutOfScope or NotTaxed group charge nothing even if it still holds components.
            if (Components.Count == 0 || Treatment != TaxTreatment.Standard)
            {
                // A shared empty array is returned, so callers must not rely on getting a fresh
                // list they can add to.
                return Array.Empty<TaxRate>();
            }

            // Capacity is the full component count, which is the upper bound; inactive or
            // out-of-period components only leave it partly filled.
            var rates = new List<TaxRate>(Components.Count);
            foreach (var component in Components)
            {
                // Inactive components are skipped here but IsAdoptable rejects the whole group;
                // RatesAt does not check IsAdoptable, so an unadoptable group can still yield
                // rates.
                if (component.IsActive && component.AppliesAt(instantUtc))
                {
                    rates.Add(component.Rate);
                }
            }

            // Rates keep the components' order, and a component ending exactly at instantUtc is
            // excluded because its end bound is exclusive.
            return rates;
        }
    }
}
