/*
 * Converts the application's cloud-access requests into the shared wire contract and turns wire
 * responses back into application results. Outbound, each ToWire composes small helpers that
 * encode ids and bytes as strings and map enums, and it throws on platform, edition or check-in
 * reason values outside the contract. Inbound, each FromWire first requires schema version 1, then
 * resolves the licence standing, any issued licence token and the route or outcome. If any of
 * these does not resolve, the whole response becomes null. All times are parsed as UTC instants.
 */
using System.Globalization;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Domain.Licensing;
using TelmeZo.Contracts;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// Translation between the application's cloud-access vocabulary and the shared wire contract. The
/// application keeps its own plain types; serialisation belongs to the outermost layer. Responses that do not
/// read as the contract's shape become <c>null</c>.
/// </summary>
internal static class AccessCloudMapping
{
    /// <summary>
    /// The identify request carries no soft fingerprint: it sends only the Google ID token, the
    /// device key fields, the hashed machine signals and the edition. The public key and recovery
    /// secret go out as strings through the same encoder used for licence tokens.
    /// </summary>
    public static OnboardingIdentifyRequest ToWire(IdentifyRequest request) => new(
        request.GoogleIdToken,
        new OnboardingDeviceKey(
            Base64Url(request.Device.PublicKeySpki.Span),
            DeviceId(request.Device.DeviceId),
            Base64Url(request.Device.RecoverySecret.Span),
            request.Device.AppVersion,
            Platform(request.Device.Platform),
            request.Device.OsVersion),
        Signals(request.MachineSignals),
        Edition(request.Edition));

    /// <summary>
    /// A tax registration is sent only when the request carries one, with its kind read case- and
    /// space-insensitively.
    /// </summary>
    public static OnboardingBusinessRequest ToWire(CreateBusinessRequest request) => new(
        BusinessType(request.BusinessType),
        request.CountryCode,
        new OnboardingBusinessProfile(
            request.Profile.Name,
            request.Profile.OwnerName,
            request.Profile.City,
            request.Profile.Address,
            request.Profile.MobileE164,
            request.Profile.TaxRegistration is { } tax
                ? new TelmeZo.Contracts.TaxRegistration(TaxKind(tax.Kind), tax.Value)
                : null),
        new OnboardingAdministrator(request.AdministratorUsername, request.AdministratorDisplayName),
        Registration(request.Device, request.SoftFingerprint, request.ComputerName),
        Signals(request.MachineSignals),
        Edition(request.Edition));

    /// <summary>
    /// Unlike business creation, adding a device sends no business profile and no machine signals,
    /// only the device registration and the edition.
    /// </summary>
    public static OnboardingDeviceRequest ToWire(AddDeviceRequest request) => new(
        Registration(request.Device, request.SoftFingerprint, request.ComputerName),
        Edition(request.Edition));

    /// <summary>
    /// The held token id and the machine signals are both optional and are sent as null when
    /// absent. An unknown check-in reason throws rather than being sent.
    /// </summary>
    public static DeviceCheckInRequest ToWire(CheckInRequest request) => new(
        request.HeldTokenId is { } id ? DeviceId(id) : null,
        Fingerprint(request.SoftFingerprint),
        request.AppVersion,
        request.Reason switch
        {
            TalroVia.Application.Onboarding.Access.CheckInReason.Scheduled => TelmeZo.Contracts.CheckInReason.Scheduled,
            TalroVia.Application.Onboarding.Access.CheckInReason.CheckNow => TelmeZo.Contracts.CheckInReason.CheckNow,
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Reason, "A check-in has two reasons."),
        },
        Edition(request.Edition),
        request.MachineSignals is null ? null : Signals(request.MachineSignals));

    /// <summary>
    /// The schema version is fixed at 1 here, so a change to the notice's wire shape needs this
    /// number changed with it.
    /// </summary>
    public static DeviceEditionNoticeRequest ToWire(EditionNoticeRequest request) => new(
        SchemaVersion: 1,
        Edition: Edition(request.Edition),
        AppVersion: request.AppVersion,
        SoftFingerprint: Fingerprint(request.SoftFingerprint),
        MachineSignals: Signals(request.MachineSignals));

    public static IdentifyResult? FromWire(OnboardingIdentifyResponse wire)
    {
        // The version is checked before anything else is read, so an answer in another schema
        // yields null without touching its other fields.
        if (wire.SchemaVersion != 1)
        {
            return null;
        }
        // A route this build does not know becomes null, which turns the whole answer into null.
        var route = wire.Route switch
        {
            OnboardingRoute.NewBusiness => IdentifyRoute.NewBusiness,
            OnboardingRoute.KnownBusiness => IdentifyRoute.KnownBusiness,
            OnboardingRoute.TrialUsedOnThisComputer => IdentifyRoute.TrialUsedOnThisComputer,
            _ => (IdentifyRoute?)null,
        };
        // This stays null unless the route is KnownBusiness.
        KnownBusiness? known = null;
        // Only the known-business route carries a known business. For the other routes it is
        // ignored even when present.
        if (route is IdentifyRoute.KnownBusiness)
        {
            var wireKnown = wire.KnownBusiness;
            // Standing is only resolved when the known business is present, so a missing block
            // never reaches the standing mapper.
            var standing = wireKnown is not null ? Standing(wireKnown.Licence) : null;
            if (wireKnown is null || standing is null)
            {
                return null;   // a known business the application cannot understand is not an answer
            }
            // Guid.Parse throws FormatException for an id that is not a GUID, so a malformed
            // business id surfaces as an exception, not as null.
            known = new KnownBusiness(
                Guid.Parse(wireKnown.BusinessId, CultureInfo.InvariantCulture),
                wireKnown.Name,
                wireKnown.Administrator.Username,
                wireKnown.Administrator.DisplayName,
                standing);
        }
        // An unknown route reaches here as null and so does the result. For the other routes the
        // ticket expiry is parsed as a UTC instant and the support contact is copied.
        return route is not { } answered
            ? null
            : new IdentifyResult(answered, new OnboardingTicket(wire.Ticket.Value, Instant(wire.Ticket.ExpiresAt)), wire.Account.Email, wire.Account.DisplayName, known, Support(wire.Support));
    }

    /// <summary>
    /// Because of the short-circuiting ||, Standing is only evaluated once the schema version is 1.
    /// An unresolvable standing rejects the response.
    /// </summary>
    public static BusinessCreated? FromWire(OnboardingBusinessResponse wire)
    {
        if (wire.SchemaVersion != 1 || Standing(wire.Standing) is not { } standing)
        {
            return null;
        }
        // A licence is optional, but once present it must resolve. The assignment inside the
        // condition both stores the token and tests it, so an unreadable licence rejects the whole
        // response instead of being dropped.
        IssuedLicenceToken? token = null;
        if (wire.Licence is { } issued)
        {
            if ((token = Token(issued)) is null)
            {
                return null;
            }
        }
        return new BusinessCreated(Guid.Parse(wire.BusinessId, CultureInfo.InvariantCulture), wire.Ordinal, standing, token, Support(wire.Support));
    }

    public static DeviceAdded? FromWire(OnboardingDeviceResponse wire)
    {
        if (wire.SchemaVersion != 1 || Standing(wire.Standing) is not { } standing)
        {
            return null;
        }
        IssuedLicenceToken? token = null;
        if (wire.Licence is { } issued)
        {
            if ((token = Token(issued)) is null)
            {
                return null;
            }
        }
        // The outcome is mapped only after the standing and token have passed, and an outcome
        // value this build does not know yields null at the end.
        var outcome = wire.Outcome switch
        {
            OnboardingDeviceOutcome.Joined => DeviceAddedOutcome.Joined,
            OnboardingDeviceOutcome.Confirmed => DeviceAddedOutcome.Confirmed,
            OnboardingDeviceOutcome.AlreadyActive => DeviceAddedOutcome.AlreadyActive,
            _ => (DeviceAddedOutcome?)null,
        };
        // The business record is optional and is passed on as null when absent.
        return outcome is { } added
            ? new DeviceAdded(Guid.Parse(wire.BusinessId, CultureInfo.InvariantCulture), added, wire.Ordinal, standing, token, Support(wire.Support), wire.BusinessRecord is { } record ? Record(record) : null)
            : null;
    }

    public static CheckInResult? FromWire(DeviceCheckInResponse wire)
    {
        if (wire.SchemaVersion != 1 || Standing(wire.Standing) is not { } standing)
        {
            return null;
        }
        IssuedLicenceToken? token = null;
        if (wire.Licence is { } issued)
        {
            if ((token = Token(issued)) is null)
            {
                return null;
            }
        }
        // A negative next-check-in delay is clamped to zero, so -30 gives TimeSpan.Zero while 900
        // gives fifteen minutes. The confirm-by instant is optional.
        return new CheckInResult(
            wire.Ordinal,
            standing,
            token,
            wire.BusinessName,
            wire.RevocationEpoch,
            wire.ConfirmComputerBy is { } confirm ? Instant(confirm) : null,
            Support(wire.Support),
            TimeSpan.FromSeconds(Math.Max(0, wire.NextCheckInAfterSeconds)));
    }

    /// <summary>
    /// The computer name passes through AccessComputerName.Normalise before it is sent. Key and
    /// secret bytes are encoded as in the identify request.
    /// </summary>
    private static OnboardingDeviceRegistration Registration(AccessDevice device, SoftFingerprint fingerprint, string computerName) => new(
        DeviceId(device.DeviceId),
        Base64Url(device.PublicKeySpki.Span),
        Base64Url(device.RecoverySecret.Span),
        Fingerprint(fingerprint),
        device.AppVersion,
        Platform(device.Platform),
        device.OsVersion,
        AccessComputerName.Normalise(computerName));

    /// <summary>
    /// The fingerprint version is fixed at 1. Its installation id is asserted non-null, unlike in
    /// Signals, where each absent hash is sent as null.
    /// </summary>
    private static SoftFingerprintV1 Fingerprint(SoftFingerprint fingerprint) => new(
        FingerprintVersion: 1,
        Platform: Platform(fingerprint.Platform),
        InstallationId: Hash(fingerprint.InstallationId)!,
        OsVersion: fingerprint.OsVersion,
        ProcessorModel: fingerprint.ProcessorModel,
        ProcessorCores: fingerprint.ProcessorCores,
        MemoryGib: fingerprint.MemoryGib,
        SystemManufacturer: fingerprint.SystemManufacturer,
        SystemModel: fingerprint.SystemModel);

    private static MachineSignals Signals(MachineSignalHashes signals) => new(
        Platform: Platform(signals.Platform),
        InstallationId: Hash(signals.InstallationId),
        HardwareId: Hash(signals.HardwareId),
        SystemDiskId: Hash(signals.SystemDiskId));

    /// <summary>
    /// An absent hash stays null. A present one is turned into its wire string by
    /// MachineSignalHash.ToWire.
    /// </summary>
    private static string? Hash(ReadOnlyMemory<byte>? hash) =>
        hash is { } present ? MachineSignalHash.ToWire(present.Span) : null;

    /// <summary>
    /// The "D" format gives 32 lowercase hex digits grouped 8-4-4-4-12 with hyphens.
    /// </summary>
    private static string DeviceId(Guid id) => id.ToString("D", CultureInfo.InvariantCulture);

    private static string Base64Url(ReadOnlySpan<byte> bytes) => LicenceTokenTransport.Encode(bytes);

    /// <summary>
    /// MacOs maps to the contract's Macos spelling. Any value outside the three platforms throws,
    /// which aborts the whole request mapping.
    /// </summary>
    private static DevicePlatform Platform(AccessPlatform platform) => platform switch
    {
        AccessPlatform.Windows => DevicePlatform.Windows,
        AccessPlatform.MacOs => DevicePlatform.Macos,
        AccessPlatform.Linux => DevicePlatform.Linux,
        _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, "The contract names three platforms."),
    };

    /// <summary>
    /// Outbound editions must be one of the three known values or the mapping throws. Inbound
    /// editions use the nullable overload below and never throw.
    /// </summary>
    private static ProductEdition Edition(TalroVia.Core.Editions.ProductEdition edition) => edition switch
    {
        TalroVia.Core.Editions.ProductEdition.Lite => TelmeZo.Contracts.ProductEdition.Lite,
        TalroVia.Core.Editions.ProductEdition.Basic => TelmeZo.Contracts.ProductEdition.Basic,
        TalroVia.Core.Editions.ProductEdition.Professional => TelmeZo.Contracts.ProductEdition.Professional,
        _ => throw new ArgumentOutOfRangeException(nameof(edition), edition, "A build is one of three editions."),
    };

    /// <summary>Absence, or an edition this build does not know, is "unspecified".</summary>
    private static TalroVia.Core.Editions.ProductEdition? Edition(ProductEdition? edition) => edition switch
    {
        TelmeZo.Contracts.ProductEdition.Lite => TalroVia.Core.Editions.ProductEdition.Lite,
        TelmeZo.Contracts.ProductEdition.Basic => TalroVia.Core.Editions.ProductEdition.Basic,
        TelmeZo.Contracts.ProductEdition.Professional => TalroVia.Core.Editions.ProductEdition.Professional,
        _ => null,
    };

    /// <summary>
    /// The wire has fewer business kinds than the application. Extra kinds fold into the nearest
    /// wire kind, so Cosmetics becomes Pharmacy and Shoes becomes ClothingFootwear. Reading back
    /// cannot restore them.
    /// </summary>
    private static OnboardingBusinessType BusinessType(AccessBusinessType type) => type switch
    {
        AccessBusinessType.GroceryGeneral => OnboardingBusinessType.GroceryGeneral,
        AccessBusinessType.Pharmacy => OnboardingBusinessType.Pharmacy,
        AccessBusinessType.ClothingFootwear => OnboardingBusinessType.ClothingFootwear,
        AccessBusinessType.MobilesElectronics => OnboardingBusinessType.MobilesElectronics,
        AccessBusinessType.RestaurantCafe => OnboardingBusinessType.RestaurantCafe,
        AccessBusinessType.WholesaleDistribution => OnboardingBusinessType.WholesaleDistribution,
        AccessBusinessType.Services => OnboardingBusinessType.Services,
        AccessBusinessType.Other => OnboardingBusinessType.Other,
        AccessBusinessType.Bakery => OnboardingBusinessType.RestaurantCafe,
        AccessBusinessType.Shoes => OnboardingBusinessType.ClothingFootwear,
        AccessBusinessType.Supermarket => OnboardingBusinessType.GroceryGeneral,
        AccessBusinessType.Computers => OnboardingBusinessType.MobilesElectronics,
        AccessBusinessType.Appliances => OnboardingBusinessType.MobilesElectronics,
        AccessBusinessType.Stationery => OnboardingBusinessType.Other,
        AccessBusinessType.Cosmetics => OnboardingBusinessType.Pharmacy,
        _ => OnboardingBusinessType.Other,
    };

    /// <summary>A kind the wire names that this build does not know reads as "Other".</summary>
    private static AccessBusinessType BusinessType(OnboardingBusinessType type) => type switch
    {
        OnboardingBusinessType.GroceryGeneral => AccessBusinessType.GroceryGeneral,
        OnboardingBusinessType.Pharmacy => AccessBusinessType.Pharmacy,
        OnboardingBusinessType.ClothingFootwear => AccessBusinessType.ClothingFootwear,
        OnboardingBusinessType.MobilesElectronics => AccessBusinessType.MobilesElectronics,
        OnboardingBusinessType.RestaurantCafe => AccessBusinessType.RestaurantCafe,
        OnboardingBusinessType.WholesaleDistribution => AccessBusinessType.WholesaleDistribution,
        OnboardingBusinessType.Services => AccessBusinessType.Services,
        _ => AccessBusinessType.Other,
    };

    /// <summary>
    /// Trimming and lowercasing let " VAT " match "vat" and become Vat. An unrecognised kind such
    /// as "pan" becomes Other.
    /// </summary>
    private static TaxRegistrationKind TaxKind(string kind) => kind.Trim().ToLowerInvariant() switch
    {
        "ntn" => TaxRegistrationKind.Ntn,
        "vat" => TaxRegistrationKind.Vat,
        "gst" => TaxRegistrationKind.Gst,
        "tin" => TaxRegistrationKind.Tin,
        "trn" => TaxRegistrationKind.Trn,
        _ => TaxRegistrationKind.Other,
    };

    /// <summary>
    /// Used when reading a business record back. Other comes back as "other", so an original kind
    /// such as "pan" cannot be recovered.
    /// </summary>
    private static string TaxKind(TaxRegistrationKind kind) => kind switch
    {
        TaxRegistrationKind.Ntn => "ntn",
        TaxRegistrationKind.Vat => "vat",
        TaxRegistrationKind.Gst => "gst",
        TaxRegistrationKind.Tin => "tin",
        TaxRegistrationKind.Trn => "trn",
        _ => "other",
    };

    /// <summary>A status this machine does not know is refused rather than invented.</summary>
    private static CloudLicenceStanding? Standing(LicenceStanding standing)
    {
        // Five standings are recognised here. Any other value resolves to null, and the callers
        // then turn the whole response into null.
        var kind = standing.Standing switch
        {
            LicenceStandingKind.Active => CloudStanding.Active,
            LicenceStandingKind.Trial => CloudStanding.Trial,
            LicenceStandingKind.TrialEnded => CloudStanding.TrialEnded,
            LicenceStandingKind.Blocked => CloudStanding.Blocked,
            LicenceStandingKind.Registered => CloudStanding.Registered,
            _ => (CloudStanding?)null,
        };
        // Trial end and valid-until are each optional and are parsed as UTC instants only when
        // present. An unknown edition becomes null rather than failing the standing.
        return kind is not { } resolved
            ? null
            : new CloudLicenceStanding(
                resolved,
                standing.TrialEndsAt is { } trialEnds ? Instant(trialEnds) : null,
                standing.ValidUntil is { } validUntil ? Instant(validUntil) : null,
                Edition(standing.Edition));
    }

    /// <summary>
    /// A token is accepted only when its kind is Trial or Paid and its token schema version is 2 or
    /// 3. For example, version 4 or an unknown kind yields null, which makes the caller reject the
    /// response.
    /// </summary>
    private static IssuedLicenceToken? Token(IssuedLicence licence)
    {
        var kind = licence.LicenceKind switch
        {
            TelmeZo.Contracts.LicenceKind.Trial => LicenceTokenKind.Trial,
            TelmeZo.Contracts.LicenceKind.Paid => LicenceTokenKind.Paid,
            _ => (LicenceTokenKind?)null,
        };
        return kind is null || licence.TokenSchemaVersion is not (2 or 3)
            ? null
            : new IssuedLicenceToken(
                licence.Token,
                licence.TokenKeyId,
                Guid.Parse(licence.TokenId, CultureInfo.InvariantCulture),
                licence.TokenSchemaVersion,
                kind.Value,
                Instant(licence.IssuedAt),
                Edition(licence.Edition));
    }

    /// <summary>
    /// A blank or whitespace country becomes null, and a missing owner name becomes an empty
    /// string. The business type and tax kind are read back through the reverse mappers, so wire
    /// kinds outside the known set read as Other.
    /// </summary>
    private static BusinessRecord Record(OnboardingBusinessRecord record) => new(
        string.IsNullOrWhiteSpace(record.Country) ? null : record.Country,
        BusinessType(record.BusinessType),
        new AccessBusinessProfile(
            record.Profile.Name,
            record.Profile.OwnerName ?? string.Empty,
            record.Profile.City,
            record.Profile.Address,
            record.Profile.PhoneE164,
            record.Profile.TaxRegistration is { } tax
                ? new TalroVia.Application.Onboarding.Access.TaxRegistration(TaxKind(tax.Kind), tax.Value)
                : null));

    /// <summary>
    /// Copies the phone and WhatsApp numbers unchanged.
    /// </summary>
    private static TalroVia.Application.Onboarding.Access.SupportContact Support(TelmeZo.Contracts.SupportContact support) => new(support.PhoneE164, support.WhatsappE164);

    /// <summary>
    /// Text without an offset is taken as UTC, and text with an offset is converted to offset zero.
    /// So a time written with +05:00 comes back as the same instant, five hours earlier on the
    /// clock.
    /// </summary>
    private static DateTimeOffset Instant(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
