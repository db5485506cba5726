namespace TalroVia.Domain.Customers;

using TalroVia.Core.Monetary;

/// <summary>
/// The record of a manager's deliberate over-limit approval: who approved, who asked, how
/// much was allowed through, the limit that was in force at that moment, the balance that
/// resulted from honouring the request, and the reason captured from the override prompt.
/// </summary>
/// <remarks>
/// Pure data — no UID, no timestamp, no server concern. The command that holds a supervisor
/// override stamps the approval onto the sale and emits the signed-event the platform mints;
/// what this record pins is the payload, because the audit interrogator and the trust
/// interrogator both re-read this value rather than a derived restatement. The approver is
/// always a supervisor — the override prompt's own rule — and the requester is whoever the
/// application accepted, named explicitly so the record states who the sale was on behalf of
/// rather than inferring it from whoever signed the override.
/// </remarks>
/// <param name="ApproverUid">The supervisor who authorised the breach.</param>
/// <param name="RequesterUid">The cashier the sale was on behalf of.</param>
/// <param name="ApprovedAmount">The amount allowed through the limit; zero when the ruling records a declined request.</param>
/// <param name="LimitAtApproval">The credit limit in force when the override was given — the ceiling that was exceeded.</param>
/// <param name="ResultingBalance">The outstanding balance once `ApprovedAmount` is added; what the next check reads.</param>
/// <param name="Reason">The reason captured from the override prompt, carried through so the audit reads without joining the ruling back.</param>
public readonly record struct CreditApproval(
    Guid ApproverUid,
    Guid RequesterUid,
    Money ApprovedAmount,
    Money LimitAtApproval,
    Money ResultingBalance,
    string Reason);
