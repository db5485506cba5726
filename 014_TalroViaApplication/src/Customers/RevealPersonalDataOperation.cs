using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Customers;

/// <summary>
/// Reveal a counterparty's contact details (phone, address, email, CNIC, NTN).
/// Standing in the counter is not an excuse: the permission, the lock state and a
/// per-FIELD audit trail (the contract logs WHICH fields went out, never their values).
/// </summary>
public sealed class RevealPersonalDataOperation : GuardedOperation<Guid, PersonalDataReveal>
{
 private readonly ICustomerStore customers;
 private readonly IAuditWriter audit;
 private readonly Guid branchUid;
 private readonly Guid? registerUid;

 internal RevealPersonalDataOperation(
 ICustomerStore customers, IAuditWriter audit, Guid branchUid, Guid? registerUid)
 : base(audit, branchUid, registerUid, null)
 {
 this.customers = customers;
 this.audit = audit;
 this.branchUid = branchUid;
 this.registerUid = registerUid;
 }

 protected override PermissionKey RequiredPermission => Permissions.CustomerViewPii;
 protected override OriginationClass Originates => OriginationClass.None;
 /// <summary>
 /// The reveal is refused while the register is locked, even for a permitted user.
 /// </summary>
 protected override bool BlockedWhileLocked => true;
 protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

 protected override Task<PersonalDataReveal> ExecuteAsync(
 UserActor actor, Guid request, CancellationToken cancellationToken)
 {
 ArgumentNullException.ThrowIfNull(actor);
 // The audit entry lists the personal field names as its reason, never their values, and it goes
 // through SensitiveReads.Record even when the customer is not found.
 return Task.FromResult(SensitiveReads.Record(audit, new SensitiveRead(
 SensitiveReadKind.PersonalData, actor.UserUid, branchUid,
 AuditEntityType.Customer, request)
 {
 RegisterUid = registerUid,
 Reason = string.Join(',', CustomerProjections.PersonalFields),
 }, () =>
 {
 // The lookup runs inside the callback passed to Record, after the permission and lock checks in
 // the base class.
 var c = customers.Find(request);
 return c is null
 ? PersonalDataReveal.NotFound
 : new PersonalDataReveal(true, c.Phones, c.Addresses, c.Email, c.Cnic, c.Ntn);
 }));
 }
}
