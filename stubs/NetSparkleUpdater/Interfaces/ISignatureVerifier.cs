// Stand-in for NetSparkleUpdater (not served by any registry here): the signature-check contract.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Interfaces;

/// <summary>Checks detached signatures over data, strings and files.</summary>
public interface ISignatureVerifier
{
    /// <summary>How strictly missing keys or signatures are treated.</summary>
    SecurityMode SecurityMode { get; set; }

    /// <summary>Whether the verifier holds a usable public key.</summary>
    bool HasValidKeyInformation();

    /// <summary>Checks <paramref name="signature"/> (base 64) over <paramref name="dataToVerify"/>.</summary>
    ValidationResult VerifySignature(string signature, byte[] dataToVerify);

    /// <summary>Checks <paramref name="signature"/> (base 64) over the bytes of the file at <paramref name="binaryPath"/>.</summary>
    ValidationResult VerifySignatureOfFile(string signature, string binaryPath);

    /// <summary>Checks <paramref name="signature"/> (base 64) over the UTF-8 bytes of <paramref name="data"/>.</summary>
    ValidationResult VerifySignatureOfString(string signature, string data);
}
