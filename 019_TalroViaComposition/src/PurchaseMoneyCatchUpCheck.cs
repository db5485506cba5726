using System;
using TalroVia.Application.Procurement;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Sync;

namespace TalroVia.Composition;

/// <summary>
/// Catch-up check that runs the purchase-money integrity pass after a sync catch-up and reports how many findings it
/// recorded.
/// </summary>
[EditionFeature(Feature.ReplicationTransport)]
public sealed class PurchaseMoneyCatchUpCheck : ICatchUpCheck
{
    private readonly IPurchaseMoneyIntegrity check;
    private readonly ILog log;

    public PurchaseMoneyCatchUpCheck(IPurchaseMoneyIntegrity check, ILog log)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(log);
        this.check = check;
        this.log = log;
    }

    /// <summary>Stored key and display name.</summary>
    public string Name => "purchase_money";

    /// <summary>Runs the pass as an after-catch-up run and returns its findings; any finding is logged.</summary>
    public int Run()
    {
        int findings = check.Run(PurchaseMoneyCheckTrigger.AfterSyncCatchUp).Findings.Count;
        if (findings > 0)
            log.Write(LogLevel.Warning, BranchReplication.LogArea, "purchase_money_check_findings", [LogField.Number("findings", findings)]);
        return findings;
    }
}
