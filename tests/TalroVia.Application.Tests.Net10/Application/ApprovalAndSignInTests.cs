using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Tests.Application;

public sealed class ApprovalAndSignInTests
{
    private sealed class NoAudit : IAuditWriter
    {
        public void Enqueue(AuditEvent auditEvent) { }

        public Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private static EffectivePermissionSet Holding(params PermissionKey[] keys) =>
        EffectivePermissionSet.Of(keys.Select(key => KeyValuePair.Create(key, PermissionLimit.Unbounded)));

    [Fact]
    public async Task A_fefo_override_is_recorded_only_with_an_approver_who_holds_the_override()
    {
        Guid cashier = Guid.NewGuid(), manager = Guid.NewGuid();
        ApprovalAttestation approvals = new(uid => uid == manager ? Holding(Permissions.SalesOverrideFefo) : EffectivePermissionSet.None,
            operation => ApprovalPolicies.For(operation));
        OverrideFefoOperation fefo = new(new NoAudit(), Guid.NewGuid(), null, approvals);
        UserActor actor = new(cashier, Holding(Permissions.SalesCreate));
        FefoOverrideAttempt attempt = new(Guid.NewGuid(), null, Guid.NewGuid(), new DateOnly(2027, 1, 31), Guid.NewGuid(), "Milk 1L", cashier);

        Assert.Equal(BatchOverrideVerdict.NeedsApproval, (await fefo.InvokeAsync(actor, attempt)).Result);
        Assert.Equal(BatchOverrideVerdict.Recorded, (await fefo.InvokeAsync(actor, attempt with { ApprovedBy = manager })).Result);
    }
}
