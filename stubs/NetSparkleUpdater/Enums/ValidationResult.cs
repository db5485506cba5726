// Stand-in for NetSparkleUpdater (not served by any registry here): a signature check's verdict.
namespace NetSparkleUpdater.Enums;

/// <summary>What one signature check found.</summary>
public enum ValidationResult
{
    /// <summary>The signature verifies under the key.</summary>
    Valid,

    /// <summary>The signature is missing, unreadable or does not verify.</summary>
    Invalid,

    /// <summary>No check was possible: the verifier holds no usable key.</summary>
    Unchecked,
}
