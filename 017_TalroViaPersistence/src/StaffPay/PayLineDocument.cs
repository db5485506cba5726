namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// The document type a staff-pay ledger line names in its <c>document_type</c> column. The
/// numbers are stored, so they never change; the staff ledger's own postings (repayments,
/// write-offs, opening balances) keep the domain's ledger source numbers 94 to 96.
/// </summary>
internal enum PayLineDocument
{
    Payslip = 24,
    Payment = 25,
    Advance = 26,
    Loan = 27,

    /// <summary>A payslip's void, the domain's <c>LedgerSourceTypes.PayslipVoid</c>.</summary>
    VoidedPayslip = 97,
}
