using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>How a bill is paid is a <b>composition</b> of tenders, and each tender is a line
/// carrying the tender's own currency. <see cref="Amount"/> is what the bill is debited in the
/// document's currency; <see cref="Tendered"/> and <see cref="Change"/> are what the customer handed over
/// and received back in <b>the tender's</b> currency, and they differ whenever the two are not the same.
///
/// <para><see cref="ChangeRoundOff"/> is the amount <b>conceded</b> when the shop cannot give exact change.
/// It is the gap between what the cash obligation was worth and what the change actually handed
/// back cost, and it is posted to "Change Round-Off" — nothing is silently rounded.</para>
///
/// <para>This is a pure value. Whether a tender may settle what it claims to, and what its tendered amount
/// must be, is decided by <see cref="Domain.Payments.PaymentMethod.Settle"/> at composition time; the
/// handler writes what that returned.</para>
/// </summary>
public sealed record PaymentLine(
    int LineNo,
    Guid MethodUid,
    string MethodName,
    PaymentBehaviourClass MethodClass,
    Money Amount,
    Money Tendered,
    Money Change,
    Money ChangeRoundOff,
    Money Surcharge,
    string Reference,
    int AccountCode,
    string CurrencyCode,
    Guid UserUid,
    Guid ApproverUid,
    string Note,
    Guid? AccountUid = null,
    bool OpensDrawer = false);
