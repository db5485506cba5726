using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Settings;

/// <summary>
/// How a preset's payment split lands: how many methods changed, whether store credit changed, and whether any
/// save was refused.
/// </summary>
public readonly record struct PaymentPresetOutcome(int MethodsEnabled, bool StoreCreditEnabled, bool Refused);

/// <summary>
/// Applies a business type's preferred payment split — enables the tender methods the business type defines,
/// as one deliberate change.
/// </summary>
/// <remarks>
/// <para>
/// An enabled METHOD goes through the payment-method save, and the store-credit SWITCH through the refund-policy
/// save. The applier WRITES ONLY CHANGED STATES, so a store that already has the preset's methods enabled records
/// no payment rows at all, and re-running it does not either.
/// </para>
/// <para>
/// Applying ENABLES and never disables: a method already enabled is left alone, and every other enabled method
/// stays enabled. A method the store does not carry is skipped.
/// </para>
/// </remarks>
public sealed class BusinessTypePaymentApplier(
    IPaymentMethodStore methods,
    SavePaymentMethodOperation saveMethod,
    SaveRefundPolicyOperation saveRefundPolicy,
    IRefundPolicySource refundPolicy)
{
    private readonly IPaymentMethodStore methods = methods ?? throw new ArgumentNullException(nameof(methods));
    private readonly SavePaymentMethodOperation saveMethod = saveMethod ?? throw new ArgumentNullException(nameof(saveMethod));
    private readonly SaveRefundPolicyOperation saveRefundPolicy = saveRefundPolicy ?? throw new ArgumentNullException(nameof(saveRefundPolicy));
    private readonly IRefundPolicySource refundPolicy = refundPolicy ?? throw new ArgumentNullException(nameof(refundPolicy));

    /// <summary>
    /// Enables <paramref name="type"/>'s methods and, where the edition allows it, the store-credit switch, AS
    /// <paramref name="actor"/>.
    /// </summary>
    public async Task<PaymentPresetOutcome> ApplyAsync(UserActor actor, BusinessType type, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var enabled = 0;
        var refused = false;

        var existing = this.methods.List();
        foreach (var code in BusinessTypePayments.MethodsOnFor(type))
        {
            // Archived methods are ignored, and if several rows share a code, the first one that
            // is not archived wins.
            var method = existing.FirstOrDefault(candidate => string.Equals(candidate.Code, code, StringComparison.Ordinal) && !candidate.IsArchived);
            if (method is null)
            {
                continue;
            }

            // A method that is already on is not counted and not saved again. This is what makes a
            // re-run write no rows.
            if (method.IsEnabled)
            {
                continue;
            }

            // The record is saved with only the enabled flag changed. Every other field keeps its
            // stored value.
            var saved = await this.saveMethod.InvokeAsync(actor, method with { IsEnabled = true }, cancellationToken).ConfigureAwait(false);
            // A refusal is recorded but does not stop the loop, so the remaining methods are still
            // tried.
            if (saved.Verdict != GuardVerdict.Executed || saved.Result.Verdict != PaymentMethodSaveVerdict.Applied)
            {
                refused = true;
                continue;
            }

            enabled++;
        }

        var storeCredit = false;
        var policy = this.refundPolicy.Current;
        // Store credit is switched on only when the edition has AdvancedReporting and the policy
        // is currently off. If it is already on, nothing is written and the outcome reports false.
        if (BusinessTypePayments.StoreCreditFor(type)
            && EditionFeatures.Has(Feature.AdvancedReporting)
            && !policy.AllowStoreCredit)
        {
            var saved = await this.saveRefundPolicy.InvokeAsync(actor, policy with { AllowStoreCredit = true }, cancellationToken).ConfigureAwait(false);
            storeCredit = saved.Verdict == GuardVerdict.Executed && saved.Result.Verdict == RefundPolicyVerdict.Applied;
            // Once a method refusal has set this flag, a successful policy save does not clear it.
            refused |= !storeCredit;
        }

        return new PaymentPresetOutcome(enabled, storeCredit, refused);
    }

    /// <summary>
    /// Disables what <paramref name="from"/>'s preset switched ON, when the operator switches away from it to
    /// <paramref name="to"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A method comes off only when the departing preset named it AND the new preset does not offer it, and store
    /// credit comes off only when the switch is on, the departing type suggests it and the new type does not.
    /// </para>
    /// <para>
    /// A method the store does not carry, or that is already off, is skipped rather than refused.
    /// </para>
    /// </remarks>
    public async Task<PaymentPresetOutcome> RevertAsync(UserActor actor, BusinessType from, BusinessType to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var disabled = 0;
        var refused = false;

        var existing = this.methods.List();
        var kept = BusinessTypePayments.MethodsOnFor(to);
        // Only methods the new type does not also suggest come off. For example, switching from
        // Computers (credit, cheque) to Kiryana (credit) disables only cheque.
        foreach (var code in BusinessTypePayments.MethodsOnFor(from).Where(code => !kept.Contains(code, StringComparer.Ordinal)))
        {
            var method = existing.FirstOrDefault(candidate => string.Equals(candidate.Code, code, StringComparison.Ordinal) && !candidate.IsArchived);
            // A missing, archived or already-off method is skipped without counting as a refusal.
            if (method is null || !method.IsEnabled)
            {
                continue;
            }

            var saved = await this.saveMethod.InvokeAsync(actor, method with { IsEnabled = false }, cancellationToken).ConfigureAwait(false);
            if (saved.Verdict != GuardVerdict.Executed || saved.Result.Verdict != PaymentMethodSaveVerdict.Applied)
            {
                refused = true;
                continue;
            }

            disabled++;
        }

        var storeCredit = false;
        var policy = this.refundPolicy.Current;
        // Unlike applying, reverting does not check the edition, so the switch comes off whenever
        // the three conditions hold.
        if (BusinessTypePayments.StoreCreditFor(from)
            && !BusinessTypePayments.StoreCreditFor(to)
            && policy.AllowStoreCredit)
        {
            var saved = await this.saveRefundPolicy.InvokeAsync(actor, policy with { AllowStoreCredit = false }, cancellationToken).ConfigureAwait(false);
            storeCredit = saved.Verdict == GuardVerdict.Executed && saved.Result.Verdict == RefundPolicyVerdict.Applied;
            refused |= !storeCredit;
        }

        return new PaymentPresetOutcome(disabled, storeCredit, refused);
    }
}
