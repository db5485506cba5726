/*
 * Holds a fixed set of P-256 public keys by identifier and hands out copies on lookup. The
 * constructor copies every supplied key into a dictionary matched by exact ordinal comparison, and
 * TryResolve copies again on each hit, so neither the caller's input nor a resolved result can
 * change the stored coordinates.
 */
using System.Security.Cryptography;

namespace TalroVia.Domain.Licensing;

/// <summary>Resolves signing-key identifiers to their compiled public keys.</summary>
public sealed class LicenceVerificationKeyRegistry : ILicenceVerificationKeyResolver
{
    private readonly Dictionary<string, ECParameters> keys;

    public LicenceVerificationKeyRegistry(IReadOnlyDictionary<string, ECParameters> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Copying each key's coordinate arrays keeps later changes to the caller's arrays out of
        // the registry.
        this.keys = keys.ToDictionary(
            static pair => pair.Key,
            static pair => Clone(pair.Value),
            StringComparer.Ordinal);
    }

    /// <summary>The keys baked into the signed release.</summary>
    public static LicenceVerificationKeyRegistry Production() => new(new Dictionary<string, ECParameters>(StringComparer.Ordinal)
    {
        ["p256-6971a315"] = Parameters(
            "93sNDgT7Kc_qvIIx0pygxc92Qzt-kd-JgVA7If9Yokk",
            "13iB_ADNRqznROWswgQ_E_cD3fNBTIom8nbS7e1gt-Q"),
        ["p256-3a26f6b4"] = Parameters(
            "euUCS9boAbj6wjsVgIBuYqWjAfQSXhSz7VuEVWEDbKE",
            "t1WfzgF31WHWSKvrd6DgMedT9p-So7KdEYuG7HUFOHE"),
    });

    public bool TryResolve(string keyId, out ECParameters parameters)
    {
        if (keys.TryGetValue(keyId, out var found))
        {
            parameters = Clone(found);
            return true;
        }

        // On a miss the out value is the default, with no curve or coordinates set, so callers
        // must check the return value.
        parameters = default;
        return false;
    }

    private static ECParameters Parameters(string x, string y) => new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = Decode(x), Y = Decode(y) },
    };

    /// <summary>
    /// Null coordinates stay null instead of failing the copy.
    /// </summary>
    private static ECParameters Clone(ECParameters value) => new()
    {
        Curve = value.Curve,
        Q = new()
        {
            X = value.Q.X?.ToArray(),
            Y = value.Q.Y?.ToArray(),
        },
    };

    private static byte[] Decode(string value) => LicenceTokenTransport.Decode(value);
}
