namespace TalroVia.Application.Procurement;

/// <summary>
/// The three events that ever start a money check (sql/056). Restore and catch-up are the
/// silent-damage cases — replaying an old history into a ledger meant for today — so those must check
/// before anyone can act on a bill; the weekly run is what catches the satellite that was offline every
/// one of those days. The single notice says <em>why</em> it ran, because a shopkeeper who restored a
/// folder and one who simply opened on a Monday are not in the same situation.
/// </summary>
public enum PurchaseMoneyCheckTrigger
{
    /// <summary>A backup folder was restored onto this computer (sql/059).</summary>
    AfterRestore = 1,

    /// <summary>
    /// This computer finished a catch-up import from a hub's outbox slice — history arrived in bulk
    /// (sql/056's eighth clause). Any other import is the live one and is checked by the next pass.
    /// </summary>
    AfterSyncCatchUp = 2,

    /// <summary>The weekly scheduled run (sql/055).</summary>
    Scheduled = 3,

    /// <summary>The Accounts and Automation screen's button. No debt — never silent.</summary>
    OnDemand = 4,
}
