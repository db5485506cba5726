using System.Security.Cryptography;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Keyring;

namespace TalroVia.Persistence.Security;

/// <summary>
/// Signs the coordinator's claim with the branch authority key this computer keeps (ECDSA over
/// SHA-256), the counterpart of <see cref="BranchAuthorityClaimVerifier"/>. A computer that holds
/// no authority key signs nothing: the signature is empty, which no verifier accepts.
/// </summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class BranchAuthorityClaimSigner : ICoordinatorClaimSigner
{
    private readonly BranchAuthorityKeyStore keys;

    public BranchAuthorityClaimSigner(BranchAuthorityKeyStore keys) =>
        this.keys = keys ?? throw new ArgumentNullException(nameof(keys));

    public byte[] Sign(ReadOnlySpan<byte> payload)
    {
        using ECDsa? key = keys.Load();
        return key is null ? [] : key.SignData(payload, HashAlgorithmName.SHA256);
    }
}
