using System;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Tax
{
    /// <summary>
    /// One tax within a <see cref="TaxGroup"/>.
    /// </summary>
    public sealed record TaxComponent(
        Guid Uid,
        string Code,
        string Name,
        string? NameUrdu,
        TaxRateType RateType,
        TaxRate Rate,
        Money? FixedAmount,
        TaxCalculationBase CalculationBase,
        RoundingMode Rounding,
        long EffectiveFromUtc,
        long? EffectiveToUtc,
        TaxAuthorityKind Authority,
        string? AuthorityCode,
        string? ReportingCode,
        bool IsActive,
        string? LegalReference,
        long? SourceVerifiedUtc,
        TaxDefinitionOrigin Origin,
        TaxComponentCondition Condition = TaxComponentCondition.Always)
    {
        /// <summary>
        /// Whether this component applies given whether the buyer is registered.
        /// </summary>
        /// <remarks>
        /// Unconditional components always apply — the common case is untouched.
        /// A <see cref="TaxComponentCondition.BuyerUnregistered" /> component
        /// applies only when the buyer is not registered.
        /// </remarks>
        public bool AppliesTo(bool buyerIsRegistered) =>
            Condition != TaxComponentCondition.BuyerUnregistered || !buyerIsRegistered;

        /// <summary>
        /// Whether this component can be computed during invoice replay.
        /// </summary>
        /// <remarks>
        /// Only a <see cref="TaxRateType.Percentage" /> component applied to the
        /// <see cref="TaxCalculationBase.NetValue" /> or
        /// <see cref="TaxCalculationBase.GrossValue" /> is computable. Fixed-amount
        /// components and percentage components on any other base are not.
        /// </remarks>
        public bool IsComputable =>
            RateType == TaxRateType.Percentage
                && CalculationBase is TaxCalculationBase.NetValue or TaxCalculationBase.GrossValue;

        /// <summary>
        /// Whether this component applies at a given instant.
        /// </summary>
        public bool AppliesAt(long instantUtc)
            => instantUtc >= EffectiveFromUtc
               && (EffectiveToUtc is null || instantUtc < EffectiveToUtc.Value);
    }
}
