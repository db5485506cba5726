namespace TalroVia.Composition;

using TalroVia.Core.Sync;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Recovery;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// The two things that can be said to an operator before any shop exists, both
/// built from a <see cref="LaunchResult"/>.
/// </summary>
public static class LaunchNotices
{
    /// <summary>Everything a catalogued refusal is entitled to show.</summary>
    /// <param name="localiser">Closed over by the copy button, as everywhere else.</param>
    /// <param name="result">Must be a refusal.</param>
    public static LaunchNoticeViewModel Refusal(ILocaliser localiser, LaunchResult result)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(result);

        LaunchVerdict? verdict = result.Refusal;
        (LaunchRefusal Refusal, LaunchOffer Offer)? pair = verdict is { Refusal: { } refusal, Offer: { } offer }
            ? (refusal, offer)
            : null;
        // A verdict counts as a refusal only when both its refusal and its offer are set. A
        // verdict with a refusal but no offer is rejected here just like a launch that started, so
        // every refusal notice names something to do.
        if (pair is not (var catalogued, var catalogueOffer))
        {
            throw new ArgumentException("This launch started, so there is no refusal to render.", nameof(result));
        }

        // The refusal's own line comes first and the offered action second, so the action is read
        // after the reason.
        List<LaunchNoticeLine> body =
        [
            new(KeyFor(catalogued)),
            new(KeyFor(catalogueOffer)),
        ];
        // Only the first preserved path is named, even when several were kept. An absent or empty
        // list adds no line.
        if (result.Preserved is { PreservedPaths: { Count: > 0 } preserved })
        {
            // The dictionary key must match the placeholder name in the localised string. It is
            // compared ordinally, so "Path" would not fill "path".
            body.Add(new(StringKeys.LaunchCorruptPreserved, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["path"] = preserved[0],
                }));
        }

        // The pattern above only matches when the verdict is non-null, so the null-forgiving
        // access to its diagnostic cannot see null here.
        return new(
            localiser,
            LaunchNoticeKind.Refusal,
            StringKeys.LaunchRefusalTitle,
            body,
            StringKeys.LaunchAcknowledge,
            verdict!.Diagnostic);
    }

    /// <summary>
    /// The finding notice for a completed launch, or <c>null</c> when there is nothing to report.
    /// </summary>
    /// <param name="localiser"><inheritdoc cref="Refusal(ILocaliser, LaunchResult)" path="/param[@name='localiser']"/></param>
    /// <param name="result">A completed launch.</param>
    /// <param name="alwaysPrintsReceipts">
    /// The policy bit. When set, sales still owed a printed receipt are named to the
    /// operator, so the line names the receipts to check for rather than accusing the printer.
    /// </param>
    /// <param name="installation">
    /// What the installer recorded (<see cref="InstallerMarker"/>); <c>null</c>
    /// when there is nothing from the installer to report.</param>
    public static LaunchNoticeViewModel? Recovery(
        ILocaliser localiser,
        LaunchResult result,
        bool alwaysPrintsReceipts = false,
        InstallationRecord? installation = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(result);

        List<LaunchNoticeLine> lines = [];

        // Incidents first: a byte-rotted datastore's line is the one whose corresponding action
        // is irreversible the moment the operator saves work into it, so the sharpest
        // consequence is the first thing read.
        if (result.RecoverySummary is { Incidents.Count: > 0 } integrity)
        {
            // Integrity incidents are reported whether or not the previous shutdown needed
            // recovery.
            lines.Add(Counted(StringKeys.LaunchRecoveryIncidents, integrity.Incidents.Count));
        }

        // Interrupted operations below are reported whatever the previous shutdown was.
        // Nothing-found, completed and unprinted sales and the restored work are reported only
        // when the previous shutdown needed a recovery pass. With no recorded previous shutdown,
        // the recovery pass counts as not required.
        if (result.RecoverySummary is { } summary)
        {
            // Only when the previous shutdown required a recovery pass.
            bool required = result.PreviousShutdown is { } previous && RecoveryPass.Required(previous);
            if (required)
            {
                if (summary.FoundNothing)
                {
                    lines.Add(new(StringKeys.LaunchRecoveryNothingFound));
                }

                // Each completed sale gets its own line under the count, so a long list lengthens
                // the notice one line per sale.
                if (summary.CompletedSales.Count > 0)
                {
                    lines.Add(Counted(StringKeys.LaunchRecoveryCompleted, summary.CompletedSales.Count));
                    foreach (RecoveredSale sale in summary.CompletedSales)
                    {
                        lines.Add(new(StringKeys.LaunchRecoveryCompletedSale, new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["number"] = sale.BusinessNumber,
                            }));
                    }
                }

                // Without the receipt policy, unprinted sales produce no line at all, not even the
                // count.
                if (alwaysPrintsReceipts && summary.UnprintedSales.Count > 0)
                {
                    lines.Add(Counted(StringKeys.LaunchRecoveryUnprinted, summary.UnprintedSales.Count));
                    foreach (UnprintedSale sale in summary.UnprintedSales)
                    {
                        lines.Add(new(StringKeys.LaunchRecoveryUnprintedSale, new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["number"] = sale.BusinessNumber,
                            }));
                    }

                    if (summary.MoreUnprintedThanReported)
                    {
                        // The count given is how many were listed, so the line reads as "more than
                        // these N". It is not the true total, which the summary does not carry.
                        lines.Add(Counted(StringKeys.LaunchRecoveryUnprintedMore, summary.UnprintedSales.Count));
                    }
                }
            }

            // Every interruption, of every kind, each under its own kind's line, since a credit
            // or a counter is not a sale and naming it one would make a wrong thing on paper.
            foreach (IGrouping<OplogEntityKind, InterruptedSale> group
                         in summary.InterruptedSales.GroupBy(static sale => sale.Kind))
            {
                // GroupBy keeps groups in order of each kind's first appearance, so the order of
                // the lines follows the summary's list. Kinds are not sorted. A kind with no key
                // throws here, during the launch notice.
                lines.Add(Counted(KeyFor(group.Key), group.Count()));
            }

            // The restored working state, only after a shutdown that required recovery.
            if (required)
            {
                AddRestoredWork(lines, summary);
                // This is added after the restored work, so an unexamined pass is flagged even
                // when nothing was restored.
                if (!summary.Examined)
                {
                    lines.Add(new(StringKeys.LaunchRecoveryNotExamined));
                }
            }
        }

        // No reading, or a level below Warning, gives no disk line.
        if (DiskLine(result.DiskSpace) is { } disk)
        {
            lines.Add(disk);
        }

        // The installer's concerns, last.
        lines.AddRange(InstallationLines(installation));

        // With no lines, no notice is shown at all. A recovery notice carries an empty diagnostic,
        // since only refusals have one.
        return lines.Count == 0
            ? null
            : new(localiser, LaunchNoticeKind.Recovery, StringKeys.LaunchRecoveryTitle, lines, StringKeys.LaunchAcknowledge, string.Empty);
    }

    /// <summary>
    /// The working state one pass restored, depth by depth, each its own line:
    /// a discarded cart, a restored cart, held orders and an open session.
    /// </summary>
    private static void AddRestoredWork(List<LaunchNoticeLine> lines, RecoverySummary summary)
    {
        RestoredCounter counter = summary.Counter;
        // A discarded cart takes precedence over the cart's line count. A null or zero line count
        // adds no cart line.
        if (counter.CartDiscarded)
        {
            lines.Add(new(StringKeys.LaunchRecoveryCartDiscarded));
        }
        else if (counter.CartLineCount is > 0)
        {
            // The counter holds this register's one cart, whatever its number of lines.
            lines.Add(Counted(StringKeys.LaunchRecoveryCartRestored, 1));
        }

        if (counter.HeldOrderCount > 0)
        {
            lines.Add(Counted(StringKeys.LaunchRecoveryHeldOrders, counter.HeldOrderCount));
            // Claimed held orders are mentioned only as a follow-up to a non-zero held-order line.
            // A claimed count with no held orders is not shown.
            if (counter.ClaimedHeldOrders > 0)
            {
                lines.Add(Counted(StringKeys.LaunchRecoveryHeldOrdersClaimed, counter.ClaimedHeldOrders));
            }
        }

        if (summary.Session is { } session)
        {
            // An open session is reported even when its sale count is zero.
            lines.Add(Counted(StringKeys.LaunchRecoverySessionOpen, session.SaleCount));
        }
    }

    /// <summary>
    /// The count is passed by name so the localiser can pluralise. A line built without it has no
    /// count.
    /// </summary>
    private static LaunchNoticeLine Counted(ResourceKey key, int count) => new(key, Count: count);

    /// <summary>
    /// The disk-space level of the reading, worded as a line; nothing for any other level.
    /// </summary>
    private static LaunchNoticeLine? DiskLine(DiskSpaceReading? reading) => reading?.Level switch
    {
        DiskSpaceLevel.Exhausted => new(StringKeys.LaunchDiskExhausted),
        DiskSpaceLevel.AtFloor => new(StringKeys.LaunchDiskAtFloor),
        DiskSpaceLevel.Warning => new(StringKeys.LaunchDiskWarning),
        _ => null,
    };

    /// <summary>
    /// Named for the <see cref="LaunchRefusal"/>, mirroring <see cref="KeyFor(LaunchOffer)"/> —
    /// and like it an exhaustive switch with no fallback value, so a refusal without a key
    /// throws rather than being silently worded for a different one.
    /// <see cref="LaunchRefusal.Unclassified"/> gets the general catalogued wording.
    /// </summary>
    private static ResourceKey KeyFor(LaunchRefusal refusal) => refusal switch
    {
        LaunchRefusal.DataLocationIsNetworkPath => StringKeys.LaunchRefusalNetworkPath,
        LaunchRefusal.DataLocationIsMappedDrive => StringKeys.LaunchRefusalMappedDrive,
        LaunchRefusal.DataLocationIsCloudSynced => StringKeys.LaunchRefusalCloudSynced,
        LaunchRefusal.DataLocationUnusable => StringKeys.LaunchRefusalFolderUnusable,
        LaunchRefusal.DatastoreUnopenable => StringKeys.LaunchRefusalUnopenable,
        LaunchRefusal.DatastoreCorrupt => StringKeys.LaunchRefusalCorrupt,
        LaunchRefusal.DurabilityNotInForce => StringKeys.LaunchRefusalDurability,
        LaunchRefusal.MigrationFailed => StringKeys.LaunchRefusalMigration,
        LaunchRefusal.RecoveryFailed => StringKeys.LaunchRefusalRecovery,
        LaunchRefusal.DatastoreInUse => StringKeys.LaunchRefusalInUse,
        LaunchRefusal.DatastoreFromNewerVersion => StringKeys.LaunchRefusalNewerVersion,
        LaunchRefusal.FactoryResetIncomplete => FactoryResetLaunchStringKeys.IncompleteBody,
        LaunchRefusal.Unclassified => StringKeys.LaunchRefusalUnclassified,
        _ => throw new ArgumentOutOfRangeException(
            nameof(refusal),
            refusal,
            "No resource key is declared for this launch refusal, and borrowing another one would send the shopkeeper to the wrong action."),
    };

    /// <summary>
    /// What one interruption is reported as, named for the operation:
    /// a sale is named as one, and a credit, a void, a return or a khata entry
    /// each by its own words; every other document family by the general document wording.
    /// Exhaustive and no fallback, like every other key this file names.
    /// </summary>
    private static ResourceKey KeyFor(OplogEntityKind kind) => kind switch
    {
        OplogEntityKind.Sale => StringKeys.LaunchRecoveryInterrupted,
        OplogEntityKind.CreditNote => StringKeys.LaunchRecoveryInterruptedCredit,
        OplogEntityKind.SaleVoid => StringKeys.LaunchRecoveryInterruptedVoid,
        OplogEntityKind.SaleReturn => StringKeys.LaunchRecoveryInterruptedReturn,
        OplogEntityKind.CashSession => StringKeys.LaunchRecoveryInterruptedKhata,

        // Every other family recovery can surface: each is a document
        // someone owes something on, worded as one rather than as the sale an entity name would
        // otherwise have it reported to be.
        OplogEntityKind.Purchase => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.SupplierPayment => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.PurchaseOrder => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.PurchaseReturn => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.StockCount => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.DayClose => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.SaleExchange => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.TransferOrder => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.Expense => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.CustomerLedgerEntry => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.ItemCommercial => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.Payroll => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.StockAdjustment => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.GoodsReceipt => StringKeys.LaunchRecoveryInterruptedDocument,
        OplogEntityKind.CustomerPayment => StringKeys.LaunchRecoveryInterruptedDocument,
        _ => throw new ArgumentOutOfRangeException(
            nameof(kind),
            kind,
            "No resource key is declared for this operation kind, and reporting it as an interrupted sale is exactly the silent misnaming ADR-0099 exists to refuse."),
    };

    /// <summary>
    /// What the offer is: an affirmative action, read as a service the product performs.
    /// Exhaustive for the same reason as the other two.
    /// </summary>
    private static ResourceKey KeyFor(LaunchOffer offer) => offer switch
    {
        LaunchOffer.ChooseAnotherDataFolder => StringKeys.LaunchOfferChooseFolder,
        LaunchOffer.RepairOrExport => StringKeys.LaunchOfferRepairOrExport,
        LaunchOffer.Retry => StringKeys.LaunchOfferRetry,
        LaunchOffer.FreeDiskSpace => StringKeys.LaunchOfferFreeDiskSpace,
        LaunchOffer.ContactSupport => StringKeys.LaunchOfferContactSupport,
        LaunchOffer.ReinstallOrRestoreBackup => StringKeys.LaunchOfferReinstallOrRestore,
        _ => throw new ArgumentOutOfRangeException(
            nameof(offer),
            offer,
            "No resource key is declared for this launch offer, and a refusal with no offer is the dead end BR4 exists to prevent."),
    };

    /// <summary>
    /// The marker's content, worded here rather than in <see cref="InstallerMarker"/>, which
    /// records a fact rather than phrasing one.
    /// </summary>
    private static IEnumerable<LaunchNoticeLine> InstallationLines(InstallationRecord? installation)
        => installation is null
            ? []
            : from concern in InstallerMarker.Concerns(installation)
              select Line(concern);

    /// <summary>
    /// InstallationLines is lazy, so this throw happens when the lines are appended in Recovery,
    /// not when InstallationLines is called.
    /// </summary>
    private static LaunchNoticeLine Line(InstallationConcern concern) => concern switch
    {
        InstallationConcern.LanUnavailablePerUser => new(StringKeys.LaunchInstallNoLanPerUser),
        InstallationConcern.FirewallBlockedByPolicy => new(StringKeys.LaunchInstallFirewallBlockedByPolicy),
        InstallationConcern.FirewallFailed => new(StringKeys.LaunchInstallFirewallFailed),
        InstallationConcern.WriteCacheNotHonoured => new(StringKeys.LaunchInstallWriteCacheNotHonoured),
        _ => throw new ArgumentOutOfRangeException(
            nameof(concern),
            concern,
            "No resource key is declared for this installation concern, and a concern nobody can read is a concern nobody was told."),
    };
}
