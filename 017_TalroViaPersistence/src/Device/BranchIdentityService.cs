using System.Security.Cryptography.X509Certificates;
using TalroVia.Application.Network;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Network;
namespace TalroVia.Persistence.Device;
/// <summary>
/// Reads the branch identity and derives the register's role from its OWN Branch Key
/// checked against the stored Branch Authority certificate. It holds NO
/// persisted RegisterRole: role is derived on every call.
/// </summary>
public sealed class BranchIdentityService(DatastoreWriter writer, BranchAuthorityKeyStore keys, Guid launchBranchUid)
    : IBranchIdentity, IBranchRole
{
    /// <summary>
    /// Null dependencies fail at construction, so the role checks never meet a null writer or key
    /// store.
    /// </summary>
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));
    private readonly BranchAuthorityKeyStore keys = keys ?? throw new ArgumentNullException(nameof(keys));
    private readonly Guid launchBranchUid = launchBranchUid;

    public Task<Guid?> CurrentAsync(CancellationToken cancellationToken = default) =>
        writer.Submit(connection => BranchIdentityReader.Read(connection, launchBranchUid), cancellationToken);
    async Task<BranchRole> IBranchRole.CurrentAsync(CancellationToken cancellationToken)
    {
        // With no branch identity the register stands alone and originates its own work, as a
        // coordinator does; neither the certificate nor the key is read.
        if (await CurrentAsync(cancellationToken).ConfigureAwait(false) is not { } current) return BranchRole.Coordinator;
        var certificate = await writer.Submit(
            connection => new BranchAuthorityStore(connection).ReadCurrent(current),
            cancellationToken).ConfigureAwait(false);
        // A branch with no stored authority certificate has no coordinator to defer to either,
        // whether or not a key exists.
        if (certificate is null) return BranchRole.Coordinator;
        // The key is disposed when the method returns. Only the machine whose own authority key
        // signed the branch certificate coordinates; a missing key makes this machine a client.
        using var key = keys.Load();
        if (key is null) return BranchRole.Client;
        using X509Certificate2 authority = X509CertificateLoader.LoadCertificate(certificate.Certificate);
        return BranchAuthorityPolicy.KeySignedAuthority(key, authority) ? BranchRole.Coordinator : BranchRole.Client;
    }
}
