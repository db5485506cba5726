using System;
using System.IO;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Decides whether a licence token, on this device, at this time, runs this edition. Every licence
/// ceremony, the startup load and the re-check go through this decision.
/// </summary>
/// <remarks>
/// A valid token for an edition this build does not carry is not rejected. When an aside store is
/// provided, the token is kept there. A later load in a build that carries its edition adopts it.
/// Without an aside store and an edition check, every valid token counts as fitting this build.
/// </remarks>
public sealed class LicenceLifecycleService
{
    private readonly ILicenceTokenStore store;
    private readonly ILicenceDeviceBindingStore bindingStore;
    private readonly ILicenceVerificationKeyResolver keyResolver;
    private readonly ILicenceTokenStore? asideStore;
    private readonly Func<LicenceTokenClaims, bool>? fitsThisBuild;

    // store/bindingStore/keyResolver: where the licence and its device binding are kept, and how its
    // signature is verified.
    // asideStore / fitsThisBuild: optional; keep tokens for editions this build does not carry, and
    // decide which editions it does carry.

    public LicenceLifecycleService(
        ILicenceTokenStore store,
        ILicenceDeviceBindingStore bindingStore,
        ILicenceVerificationKeyResolver keyResolver,
        ILicenceTokenStore? asideStore = null,
        Func<LicenceTokenClaims, bool>? fitsThisBuild = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.bindingStore = bindingStore ?? throw new ArgumentNullException(nameof(bindingStore));
        this.keyResolver = keyResolver ?? throw new ArgumentNullException(nameof(keyResolver));
        this.asideStore = asideStore;
        this.fitsThisBuild = fitsThisBuild;
    }

    /// <summary>
    /// Decides a token's transport form without storing anything.
    /// </summary>
    public LicenceLifecycleResult Inspect(string? transport, LicenceValidationContext context)
    {
        byte[] tokenBytes;
        try
        {
            // A null transport is passed on as is; it is expected to surface as a transport
            // exception and be reported as malformed.
            tokenBytes = LicenceTokenTransport.Decode(transport!);
        }
        catch (LicenceTokenTransportException)
        {
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.ApiTransportMalformed);
        }

        try
        {
            // Inspect never touches a store, so a valid token for another edition is still
            // reported as Success here, unlike AcceptTransport.
            return LicenceLifecycleResult.Success(LicenceTokenValidator.Validate(tokenBytes, context, keyResolver));
        }
        catch (LicenceTokenValidationException exception)
        {
            return LicenceLifecycleResult.Refused(Map(exception.Failure));
        }
    }

    /// <summary>
    /// Decides the token and, once it is valid, stores it. The device binding is always saved. A token
    /// this build carries goes to the service store and is accepted. A token for another edition goes
    /// to the aside store, if there is one, and is reported as not accepted.
    /// </summary>
    public LicenceLifecycleResult AcceptTransport(string? transport, LicenceValidationContext context)
    {
        byte[] tokenBytes;
        try
        {
            tokenBytes = LicenceTokenTransport.Decode(transport!);
        }
        catch (LicenceTokenTransportException)
        {
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.ApiTransportMalformed);
        }

        try
        {
            var token = LicenceTokenValidator.Validate(tokenBytes, context, keyResolver);

            // Decided once, so the store chosen and the reported outcome always agree.
            var carried = Fits(token.Claims);
            try
            {
                // The binding is saved before the token, so no reader finds a token without its device proof.
                bindingStore.Save(context.DeviceBinding);
                // With no aside store, a token for another edition is verified but kept nowhere,
                // and only the binding is saved.
                if (carried)
                {
                    store.Save(token.TokenBytes);
                }
                else if (asideStore is not null)
                {
                    asideStore.Save(token.TokenBytes);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A verified token that could not be kept is not an accepted licence.
                return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.CorruptedLocalLicence);
            }

            // An other-edition result still carries the verified token, so the caller can show
            // which edition it names.
            return carried
                ? LicenceLifecycleResult.Success(token)
                : new LicenceLifecycleResult(
                    Accepted: false,
                    Token: token,
                    Failure: asideStore is null
                        ? LicenceLifecycleFailure.OtherEdition
                        : LicenceLifecycleFailure.KeptAside);
        }
        catch (LicenceTokenValidationException exception)
        {
            return LicenceLifecycleResult.Refused(Map(exception.Failure));
        }
    }

    /// <summary>Reconstructs local entitlement without redemption: kept token + kept binding + clock fact.</summary>
    /// <remarks>
    /// Before the service token is read, an aside token that this build carries replaces it
    /// (see <see cref="PromoteAside"/>).
    /// </remarks>
    public LicenceLifecycleResult LoadPersisted(Guid deviceId, DateTimeOffset effectiveNow)
    {
        byte[]? bindingBytes;
        try
        {
            bindingBytes = bindingStore.Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Core.Diagnostics.Faults.Report(exception, $"{nameof(LicenceLifecycleService)}.{nameof(LoadPersisted)}.Binding");
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.CorruptedLocalLicence);
        }

        // Promotion needs the kept binding to validate the aside token, so with no binding nothing
        // is promoted.
        var (promoted, replacedCode) = bindingBytes is null
            ? (false, (byte?)null)
            : PromoteAside(new LicenceValidationContext(deviceId, bindingBytes, effectiveNow));

        byte[]? tokenBytes;
        try
        {
            tokenBytes = store.Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Core.Diagnostics.Faults.Report(exception, $"{nameof(LicenceLifecycleService)}.{nameof(LoadPersisted)}.Token");
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.CorruptedLocalLicence);
        }

        // A missing token is checked before a missing binding, so an untouched device reports
        // MissingLocalLicence rather than corruption.
        if (tokenBytes is null)
        {
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.MissingLocalLicence);
        }

        // Binding and token are separate local-store reads. A token without its binding is corruption
        // rather than proof.
        if (bindingBytes is null)
        {
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.CorruptedLocalLicence);
        }

        try
        {
            var token = LicenceTokenValidator.Validate(
                tokenBytes,
                new LicenceValidationContext(deviceId, bindingBytes, effectiveNow),
                keyResolver);

            // A kept token can still fail the edition check when no aside token replaced it; the
            // promotion facts are reported either way.
            return Fits(token.Claims)
                ? new LicenceLifecycleResult(true, token, LicenceLifecycleFailure.None, promoted, replacedCode)
                : new LicenceLifecycleResult(false, token, LicenceLifecycleFailure.OtherEdition, promoted, replacedCode);
        }
        catch (LicenceTokenValidationException exception)
        {
            return LicenceLifecycleResult.Refused(Map(exception.Failure));
        }
    }

    /// <summary>
    /// The valid token kept aside for another edition, if any.
    /// </summary>
    public DecodedLicenceToken? LoadAside(Guid deviceId, DateTimeOffset effectiveNow)
    {
        if (asideStore is null)
        {
            return null;
        }

        try
        {
            // Both stores are read inside the try, so a read failure of either one yields null
            // rather than an exception.
            var tokenBytes = asideStore.Load();
            var bindingBytes = bindingStore.Load();
            if (tokenBytes is null || bindingBytes is null)
            {
                return null;
            }

            return LicenceTokenValidator.Validate(
                tokenBytes,
                new LicenceValidationContext(deviceId, bindingBytes, effectiveNow),
                keyResolver);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or LicenceTokenValidationException)
        {
            // An unreadable or no-longer-valid token is treated as absent.
            return null;
        }
    }

    /// <summary>
    /// With no edition check every token fits, so the aside store is never written or promoted
    /// from.
    /// </summary>
    private bool Fits(LicenceTokenClaims claims) =>
        fitsThisBuild?.Invoke(claims) ?? true;

    /// <summary>
    /// Adopts a valid aside token that this build carries: it replaces the service token, and the aside
    /// copy is deleted. Returns whether that happened and the edition code of the replaced service token.
    /// </summary>
    private (bool Promoted, byte? ReplacedEditionCode) PromoteAside(LicenceValidationContext context)
    {
        // Both are needed: without the edition check there is no way to know that an aside token
        // now fits.
        if (asideStore is null || fitsThisBuild is null)
        {
            return (false, null);
        }

        try
        {
            var tokenBytes = asideStore.Load();
            if (tokenBytes is null)
            {
                return (false, null);
            }

            // The aside token is checked against the current device binding and clock, so an
            // expired or rebound token stays where it is.
            var token = LicenceTokenValidator.Validate(tokenBytes, context, keyResolver);
            if (!fitsThisBuild(token.Claims))
            {
                return (false, null);
            }

            // Read the edition of the token being replaced before the save overwrites it.
            var replacedCode = ReadEditionCode(store.Load());

            // Save to the service store before removing the aside copy, so an interrupted switch never
            // loses the token.
            store.Save(token.TokenBytes);
            // If the delete fails after the save, the exception is caught and false is returned,
            // although the service token has already been replaced.
            asideStore.Delete();
            return (true, replacedCode);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or LicenceTokenValidationException)
        {
            // Nothing to promote, exactly as an unreadable or no-longer-valid token is absent for LoadAside.
            return (false, null);
        }
    }

    /// <summary>What edition a token's bytes carry — for <see cref="LicenceLifecycleResult.ReplacedEditionCode"/>.</summary>
    private static byte? ReadEditionCode(byte[]? tokenBytes)
    {
        if (tokenBytes is null)
        {
            return null;
        }

        try
        {
            // Decoded without validation: the replaced token may be expired or bound elsewhere and
            // its edition is still wanted.
            return LicenceTokenCodec.Decode(tokenBytes).Claims.EditionCode;
        }
        catch (LicenceTokenCodecException)
        {
            // Undecodable bytes name no edition.
            return null;
        }
    }

    /// <summary>
    /// Any failure without its own lifecycle counterpart is reported as a corrupted local licence.
    /// </summary>
    private static LicenceLifecycleFailure Map(LicenceValidationFailure failure) => failure switch
    {
        LicenceValidationFailure.MalformedToken => LicenceLifecycleFailure.MalformedToken,
        LicenceValidationFailure.UnsupportedVersion => LicenceLifecycleFailure.UnsupportedVersion,
        LicenceValidationFailure.UnsupportedAlgorithm => LicenceLifecycleFailure.UnsupportedAlgorithm,
        LicenceValidationFailure.UnknownSigningKey => LicenceLifecycleFailure.UnknownSigningKey,
        LicenceValidationFailure.InvalidSignature => LicenceLifecycleFailure.InvalidSignature,
        LicenceValidationFailure.WrongDevice => LicenceLifecycleFailure.WrongDevice,
        LicenceValidationFailure.NotYetValid => LicenceLifecycleFailure.NotYetValid,
        LicenceValidationFailure.Expired => LicenceLifecycleFailure.Expired,
        _ => LicenceLifecycleFailure.CorruptedLocalLicence
    };
}
