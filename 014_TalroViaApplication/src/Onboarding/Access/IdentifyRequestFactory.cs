using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Builds the one <see cref="IdentifyRequest"/> an identify caller sends, from the raw
/// Google ID token it is given.
/// </summary>
public interface IIdentifyRequestFactory
{
    /// <summary>
    /// Takes the raw token as handed out by GoogleReauthenticationResult.TryReadRawIdToken on a
    /// same-account result.
    /// </summary>
    Task<IdentifyRequest> CreateAsync(string googleIdToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks that this machine has an install key before identifying, so a device that
    /// cannot derive one is told so up front.
    ///
    /// Defaults to <see cref="DeviceKeyCheck.Ready"/>; only an implementation with an
    /// actual pre-flight failure returns otherwise.
    /// </summary>
    DeviceKeyCheck EnsureDeviceKey() => DeviceKeyCheck.Ready;
}

/// <summary>
/// Whether this machine has an install key to sign a request with.
/// </summary>
/// <param name="IsReady">True once the key was found or minted.</param>
/// <param name="Code">
/// A diagnostic code (<c>device.</c> family) when it could not be. Empty when ready.
/// </param>
public sealed record DeviceKeyCheck(bool IsReady, string Code = "")
{
    /// <summary>
    /// Shared single instance, carrying the empty code that readiness implies.
    /// </summary>
    public static DeviceKeyCheck Ready { get; } = new(true);

    /// <summary>
    /// Callers pass a device-family diagnostic code; IsReady is always false here.
    /// </summary>
    public static DeviceKeyCheck Failed(string code) => new(false, code);
}
