using TalroVia.Application.Customers;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sales;

/// <summary>
/// Reads the branch's refund policy from settings at the time of each refund. This is the long-lived
/// source — the refund window asks once on open, but holding a source makes the policy follow a
/// settings change made after the app started rather than whatever it was at launch.
///
/// Store credit availability needs TWO things: the setting AND the edition. A setting alone would
/// let the Lite edition paint a button the queue then refuses.
/// </summary>
public sealed class SettingsRefundPolicySource : IRefundPolicySource
{
    private readonly ISettingsService settings;
    private readonly SettingScopeContext context;

    public SettingsRefundPolicySource(ISettingsService settings, SettingScopeContext context)
    {
        ArgumentNullException.ThrowIfNull(settings);
        this.settings = settings;
        this.context = context;
    }

    public RefundPolicy Current
    {
        get
        {
            // Every read goes back to the settings service, so a change made while the app runs
            // reaches the next refund with no restart and no cached policy to invalidate.
            var moneyBack = settings.Effective(SettingsCatalog.ReturnsAllowMoneyBack, context).Value;
            // The setting alone is not enough; credit is offered only when the edition also
            // carries the StoreCredit feature, matching what the refund queue accepts.
            var credit = settings.Effective(SettingsCatalog.ReturnsAllowStoreCredit, context).Value
                && EditionFeatures.Has(TalroVia.Core.Editions.Feature.StoreCredit);
            var expiry = StoreCreditExpiry.FromToken(
                settings.Effective(SettingsCatalog.ReturnsDefaultExpiry, context).Value);
            return new RefundPolicy(moneyBack, credit, expiry);
        }
    }
}

/// <summary>A fixed policy; used by tests and by callers that have already read the settings.</summary>
public sealed class FixedRefundPolicySource : IRefundPolicySource
{
    /// <summary>
    /// Current stays settable so a test can switch the policy between calls on one source.
    /// </summary>
    public FixedRefundPolicySource(RefundPolicy policy) => Current = policy;
    public RefundPolicy Current { get; set; }
}
