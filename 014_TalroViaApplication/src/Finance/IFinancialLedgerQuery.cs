namespace TalroVia.Application.Finance;

/// <summary>Reads balances off the ledger.</summary>
public interface IFinancialLedgerQuery
{
    /// <summary>
    /// This is a net figure for one account code, held as a long, so debits and credits are already
    /// offset.
    /// </summary>
    long NetOnAccount(int accountCode);

    IReadOnlyList<DocumentBalance> DocumentBalances();
}
