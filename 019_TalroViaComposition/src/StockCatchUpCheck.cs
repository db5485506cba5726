using System;
using TalroVia.Application.Inventory;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Sync;
using TalroVia.Persistence.Inventory;

namespace TalroVia.Composition;

/// <summary>
/// Catch-up check that runs the stock integrity pass after a sync catch-up and reports how many findings it
/// recorded.
/// </summary>
[EditionFeature(Feature.ReplicationTransport)]
public sealed class StockCatchUpCheck : ICatchUpCheck
{
    private readonly StockIntegrityCheck check;
    private readonly ILog log;

    public StockCatchUpCheck(StockIntegrityCheck check, ILog log)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(log);
        this.check = check;
        this.log = log;
    }

    /// <summary>Stored key and display name.</summary>
    public string Name => "stock";

    /// <summary>Runs the pass as an after-catch-up run and returns its findings; any finding is logged.</summary>
    public int Run()
    {
        int findings = check.Run(IntegrityCheckTrigger.AfterSyncCatchUp).Findings.Count;
        if (findings > 0)
            log.Write(LogLevel.Warning, BranchReplication.LogArea, "stock_check_findings", [LogField.Number("findings", findings)]);
        return findings;
    }
}
