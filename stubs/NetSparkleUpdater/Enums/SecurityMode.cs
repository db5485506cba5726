// Stand-in for NetSparkleUpdater (not served by any registry here): signature strictness.
namespace NetSparkleUpdater.Enums;

/// <summary>How a verifier treats missing keys and signatures.</summary>
public enum SecurityMode
{
    /// <summary>Nothing is accepted without a key and a signature that verifies.</summary>
    Strict,
}
