/*
 * Declares a synchronous read of this computer's soft fingerprint.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface ISoftFingerprintSource
{
    SoftFingerprint Read();
}
