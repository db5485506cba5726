using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Answers this node's role in the branch.</summary>
public delegate Task<TalroVia.Application.Network.BranchRole> BranchRoleSource(CancellationToken cancellationToken = default);

/// <summary>How the device key is protected at rest.</summary>
public enum DeviceKeyProtection
{
    /// <summary>
    /// The device key has no protection at rest.
    /// </summary>
    None = 1,
    /// <summary>
    /// DPAPI in machine scope, with user entropy added.
    /// </summary>
    DpapiMachineWithUserEntropy = 2,
}

/// <summary>How a guarded action ended.</summary>
public enum GuardVerdict
{
    /// <summary>
    /// Only Executed ran the action.
    /// </summary>
    Executed = 1,
    PermissionDenied = 2,
    ApprovalRequired = 3,
    NotCoordinator = 4,
    LicenceLocked = 5,
}

/// <summary>Where an action may originate.</summary>
public enum OriginationClass
{
    /// <summary>
    /// None is the default, so an action left unset belongs to neither class.
    /// </summary>
    None = 0,
    Any = 1,
    /// <summary>
    /// Only the branch's coordinator may originate the action.
    /// </summary>
    CoordinatorOnly = 2,
}

/// <summary>Names the user an action is taken as.</summary>
public interface IActorSource
{
    /// <summary>
    /// Names the user the next action is recorded against.
    /// </summary>
    UserActor BeginActionAs();
}

/// <summary>Signs users in and out.</summary>
public interface IAuthenticationService
{
    /// <summary>
    /// The current sign-in session.
    /// </summary>
    AuthenticationSession Session { get; }

    /// <summary>
    /// The password arrives as characters in memory rather than as a string.
    /// </summary>
    Task<AuthenticationOutcome> AuthenticateWithPasswordAsync(string username, ReadOnlyMemory<char> password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Switches user by PIN alone; the PIN chooses the user.
    /// </summary>
    Task<AuthenticationOutcome> SwitchUserWithPinAsync(ReadOnlyMemory<char> pin, CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs in one known user with the method given and its secret.
    /// </summary>
    Task<AuthenticationOutcome> SignInAsync(Guid userUid, CredentialMethod method, ReadOnlyMemory<char> secret, CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);
}

/// <summary>The stored credential policy.</summary>
public interface ICredentialPolicyStore
{
    /// <summary>
    /// Reads the stored credential policy.
    /// </summary>
    CredentialPolicy Read();

    void Write(CredentialPolicy policy);
}

/// <summary>The stored credentials of users.</summary>
public interface ICredentialStore
{
    /// <summary>
    /// Null when this user has no credential stored for that method.
    /// </summary>
    StoredCredential? Find(Guid userUid, CredentialMethod method);

    void Save(StoredCredential credential);

    /// <summary>
    /// Returns how many of the user's credentials were retired.
    /// </summary>
    int Retire(Guid userUid);

    /// <summary>
    /// Can return several users, since a PIN verifier is not unique among them.
    /// </summary>
    IReadOnlyList<Guid> FindActiveUsersByPinVerifier(ReadOnlySpan<byte> verifier);

    /// <summary>
    /// The per-branch salt that PIN verifiers are derived with.
    /// </summary>
    PinSaltOutcome PinSalt(Guid branchUid);

    /// <summary>
    /// Reads up to depth past password verifiers, for the reuse check.
    /// </summary>
    IReadOnlyList<CredentialVerifier> ReadPasswordHistory(Guid userUid, int depth);

    /// <summary>
    /// Depth is passed again so the store can keep only that many.
    /// </summary>
    void AppendPasswordHistory(Guid userUid, CredentialVerifier verifier, int depth);
}

/// <summary>This device's keyed message authentication.</summary>
public interface IDeviceKeyring
{
    /// <summary>
    /// Destination must hold at least TagLength bytes, which is 32 and matches an HMAC-SHA256 tag.
    /// </summary>
    public const int TagLength = 32;

    /// <summary>
    /// How the key is protected at rest.
    /// </summary>
    DeviceKeyProtection Protection { get; }

    bool PlatformCryptoProviderPresent { get; }

    /// <summary>
    /// The purpose string sets the tag apart, so the same message under another purpose gives a
    /// different tag.
    /// </summary>
    void Mac(string purpose, ReadOnlySpan<byte> message, Span<byte> destination);
}

/// <summary>This device's pepper.</summary>
public interface IDevicePepperStore
{
    /// <summary>
    /// Reads this device's own pepper; peppers from other devices are kept in IReceivedPepperStore.
    /// </summary>
    DevicePepper Read();
}

/// <summary>The peppers received from other devices.</summary>
public interface IReceivedPepperStore
{
    IReadOnlyList<DevicePepper> Read();

    /// <summary>
    /// Replaces the kept set with the peppers given.
    /// </summary>
    void Keep(IReadOnlyList<DevicePepper> peppers);
}

/// <summary>Whether the licence lock refuses blocked actions.</summary>
public interface IEntitlementLock
{
    /// <summary>
    /// When true, actions blocked by the licence are refused.
    /// </summary>
    bool RefusesBlockedAction();
}

/// <summary>The users offered on the sign-in screen.</summary>
public interface ISignInDirectory
{
    /// <summary>
    /// The users the sign-in screen offers.
    /// </summary>
    IReadOnlyList<SignInCandidate> Candidates();
}

/// <summary>The stored users.</summary>
public interface IUserStore
{
    /// <summary>
    /// Expects the username already normalised; null when none matches.
    /// </summary>
    User? FindByUsername(string normalisedUsername);

    User? Find(Guid uid);

    void Add(User user);

    void Update(User user);

    /// <summary>
    /// Records a sign-in at the effective UTC moment given.
    /// </summary>
    void RecordLogin(Guid uid, DateTimeOffset effectiveUtc);

    /// <summary>
    /// True when this user is the only active administrator left.
    /// </summary>
    bool IsLastActiveAdministrator(Guid uid);

    IReadOnlyList<User> List();
}

/// <summary>The usernames reserved once used.</summary>
public interface IUsernameReservationStore
{
    /// <summary>
    /// A username once used stays reserved and is not given out again.
    /// </summary>
    bool IsReserved(string normalisedUsername);

    /// <summary>
    /// Records which user first took the username.
    /// </summary>
    void Reserve(string normalisedUsername, Guid firstUserUid);
}
