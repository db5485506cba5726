using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Application.Tests.Persistence;
using TalroVia.Core.Auditing;
using TalroVia.Core.Security;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;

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

    private sealed class OneUser(User user) : IUserStore
    {
        public User? Find(Guid uid) => uid == user.Uid ? user : null;

        public User? FindByUsername(string normalisedUsername) => null;

        public void Add(User added) => throw new NotSupportedException();

        public void Update(User updated) => throw new NotSupportedException();

        public void RecordLogin(Guid uid, DateTimeOffset effectiveUtc) { }

        public bool IsLastActiveAdministrator(Guid uid) => false;

        public IReadOnlyList<User> List() => [user];
    }

    private sealed class NoPins : ICredentialStore
    {
        public StoredCredential? Find(Guid userUid, CredentialMethod method) => null;

        public void Save(StoredCredential credential) => throw new NotSupportedException();

        public int Retire(Guid userUid) => 0;

        public IReadOnlyList<Guid> FindActiveUsersByPinVerifier(ReadOnlySpan<byte> verifier) => [];

        public PinSaltOutcome PinSalt(Guid branchUid) => new(PinSaltVerdict.Available, new byte[16]);

        public IReadOnlyList<CredentialVerifier> ReadPasswordHistory(Guid userUid, int depth) => [];

        public void AppendPasswordHistory(Guid userUid, CredentialVerifier verifier, int depth) { }
    }

    private sealed class Failures : IAuthFailureStore
    {
        private readonly Dictionary<Guid, LockoutState> held = [];

        public LockoutState Read(Guid userUid) => held.GetValueOrDefault(userUid, LockoutState.None);

        public void Write(Guid userUid, LockoutState state) => held[userUid] = state;
    }

    private sealed class Policy : ICredentialPolicyStore
    {
        public CredentialPolicy Read() => CredentialPolicy.Default with { LockoutThreshold = 3 };

        public void Write(CredentialPolicy policy) { }
    }

    private sealed class QuickKdf : IMemoryHardKdf
    {
        public void Derive(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> salt, Argon2idParameters parameters, Span<byte> destination) =>
            destination.Clear();
    }

    [Fact]
    public async Task Wrong_pins_on_a_switch_lock_it_at_the_lockout_threshold()
    {
        Assert.Equal(UsernameVerdict.Valid, Username.TryCreate("owner", out Username name));
        User owner = new() { Uid = Guid.NewGuid(), Username = name, BranchUid = Guid.NewGuid(), IsAdministrator = true, Status = UserStatus.Active };
        AuthenticationService signIn = new(new OneUser(owner), new NoPins(), new Failures(), new Policy(), new QuickKdf(),
            DevicePepper.Generate(), new TestClock(), new NoAudit(), owner.BranchUid, null);
        signIn.Session.RecordPasswordAuthentication(owner.Uid);

        List<AuthenticationVerdict> verdicts = [];
        foreach (string pin in new[] { "1111", "2222", "3333", "4444" })
        {
            verdicts.Add((await signIn.SwitchUserWithPinAsync(pin.AsMemory())).Verdict);
        }

        Assert.Equal([AuthenticationVerdict.InvalidCredentials, AuthenticationVerdict.InvalidCredentials,
            AuthenticationVerdict.Locked, AuthenticationVerdict.Locked], verdicts);
    }
}
