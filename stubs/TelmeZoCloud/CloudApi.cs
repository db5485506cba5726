// Stand-in for the TelmeZo cloud: the calls TalroVia.Adapters.Cloud makes, answered from the records.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalroVia.Adapters.Cloud;
using TelmeZo.Contracts;

namespace TelmeZoCloud;

/// <summary>
/// The routes, matched on the end of the path so any base (such as <c>/v1/</c>) works:
/// <c>onboarding/identify</c> (unsigned), <c>onboarding/businesses</c>, <c>onboarding/devices</c>,
/// <c>devices/self/check-in</c>, <c>devices/self/edition-notice</c>, <c>devices/self/events</c> and
/// <c>devices/self/analytics/batches</c> (all signed by the device). Bodies are read and written with the
/// client's own <see cref="ContractJson.Options"/>. An identify call's Google ID token is checked by
/// <paramref name="google"/> (without one, sign-in is answered as not available), and answered with an onboarding
/// ticket bound to the calling device. No licence is ever issued: every standing is
/// <see cref="LicenceStandingKind.Registered"/> and every licence slot is empty.
/// </summary>
public sealed class CloudApi(CloudRecords records, GoogleIdentity? google = null)
{
    private static readonly SupportContact Support = new(string.Empty, string.Empty);

    /// <summary>How long a device is told to wait before its next check-in.</summary>
    public const int NextCheckInSeconds = 6 * 60 * 60;

    /// <summary>How long an onboarding ticket is honoured after the identify call that issued it.</summary>
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromHours(1);

    /// <summary>Answers one request.</summary>
    public async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        if (!HttpMethods.IsPost(request.Method))
        {
            // Any answer tells the client's reachability probe the server is there.
            await Write(context, new Refusal(404, "route.not_found"));
            return;
        }

        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer, context.RequestAborted);
        var body = buffer.ToArray();
        var path = request.Path.Value ?? string.Empty;
        try
        {
            var (status, answer) = path switch
            {
                _ when path.EndsWith("/onboarding/identify", StringComparison.Ordinal) => Identify(body),
                _ when path.EndsWith("/onboarding/businesses", StringComparison.Ordinal) => Idempotent(request, body, () => CreateBusiness(request, body)),
                _ when path.EndsWith("/onboarding/devices", StringComparison.Ordinal) => Idempotent(request, body, () => AddDevice(request, body)),
                _ when path.EndsWith("/devices/self/check-in", StringComparison.Ordinal) => CheckIn(request, body),
                _ when path.EndsWith("/devices/self/edition-notice", StringComparison.Ordinal) => Report(request, body, "edition_notice"),
                _ when path.EndsWith("/devices/self/events", StringComparison.Ordinal) => Report(request, body, "events"),
                _ when path.EndsWith("/devices/self/analytics/batches", StringComparison.Ordinal) => Report(request, body, "analytics"),
                _ => (0, new Refusal(404, "route.not_found")),
            };
            await Write(context, status, answer);
        }
        catch (JsonException)
        {
            await Write(context, new Refusal(400, "validation.invalid_field"));
        }
    }

    /// <summary>
    /// Who a signed-in Google account is: a known account (one whose ticket registered a business) with its
    /// business, or a new one. Either way a ticket bound to the calling device is issued.
    /// </summary>
    private (int, object) Identify(byte[] body)
    {
        var wire = Parse<OnboardingIdentifyRequest>(body);
        if (google is null)
        {
            return (0, new Refusal(503, "auth.sign_in_unavailable"));
        }
        var (account, refused) = google.Check(wire.IdToken);
        if (account is null)
        {
            return (0, refused!);
        }

        return records.Change<(int, object)>(state =>
        {
            var ticket = new CloudRecords.StoredTicket
            {
                Value = WireText.Base64Url(RandomNumberGenerator.GetBytes(32)),
                ExpiresAt = Text(DateTimeOffset.UtcNow + TicketLifetime),
                DeviceBinding = wire.Device.DeviceId,
                AccountSubject = account.Subject,
                AccountEmail = account.Email,
            };
            state.Tickets.Add(ticket);
            var business = state.Businesses.FirstOrDefault(candidate => candidate.AccountSubject == account.Subject);
            var known = business is null ? null : new OnboardingKnownBusiness(business.Id, business.Profile.Name,
                business.Administrator, Standing(business), Record(business));
            return (200, new OnboardingIdentifyResponse(1, known is null ? OnboardingRoute.NewBusiness : OnboardingRoute.KnownBusiness,
                new BoundOnboardingTicket(ticket.Value, ticket.ExpiresAt, ticket.DeviceBinding),
                new OnboardingAccount(account.Email, account.Name), known, Support));
        });
    }

    /// <summary>
    /// Registers a business and its first computer, for the account of the ticket it carries; an unlicensed
    /// build's ticketless registration (its ticket expired on the way) registers a business with no account.
    /// </summary>
    private (int, object) CreateBusiness(HttpRequest request, byte[] body)
    {
        var wire = Parse<OnboardingBusinessRequest>(body);
        if (Signed(request, body, wire.Device) is { } refused)
        {
            return (0, refused);
        }
        var (ticket, ticketRefusal) = Ticketed(request, wire.Device.DeviceId);
        if (ticketRefusal is not null)
        {
            return (0, ticketRefusal);
        }
        if (string.IsNullOrWhiteSpace(wire.Profile.Name))
        {
            return (0, new Refusal(422, "validation.invalid_field", "profile.name"));
        }
        if (string.IsNullOrWhiteSpace(wire.Administrator.Username))
        {
            return (0, new Refusal(422, "validation.invalid_field", "administrator.username"));
        }
        if (string.IsNullOrWhiteSpace(wire.Country))
        {
            return (0, new Refusal(422, "validation.invalid_field", "country"));
        }

        return records.Change<(int, object)>(state =>
        {
            if (state.Devices.Any(device => device.DeviceId == wire.Device.DeviceId)
                || (ticket is not null && state.Businesses.Any(candidate => candidate.AccountSubject == ticket.AccountSubject)))
            {
                return (0, new Refusal(409, "licence.business_exists"));
            }

            var business = new CloudRecords.StoredBusiness
            {
                Id = Guid.NewGuid().ToString("D"),
                Country = wire.Country.Trim(),
                BusinessType = wire.BusinessType,
                Profile = wire.Profile,
                Administrator = wire.Administrator,
                OnboardedAt = Now(),
                Edition = wire.Edition,
                AccountSubject = ticket?.AccountSubject,
                AccountEmail = ticket?.AccountEmail,
            };
            state.Businesses.Add(business);
            var device = Register(state, business.Id, wire.Device);
            return (201, new OnboardingBusinessResponse(1, business.Id, device.DeviceId, device.Ordinal, business.OnboardedAt,
                Standing(business), null, Support));
        });
    }

    /// <summary>
    /// Adds a computer to a business. A computer already on a business's list is answered as already active;
    /// any other joins the business of the account whose ticket it carries.
    /// </summary>
    private (int, object) AddDevice(HttpRequest request, byte[] body)
    {
        var wire = Parse<OnboardingDeviceRequest>(body);
        if (Signed(request, body, wire.Device) is { } refused)
        {
            return (0, refused);
        }

        var device = records.Read(state => state.Devices.FirstOrDefault(candidate => candidate.DeviceId == wire.Device.DeviceId));
        if (device is null)
        {
            var (ticket, ticketRefusal) = Ticketed(request, wire.Device.DeviceId);
            return ticket is null ? (0, ticketRefusal ?? new Refusal(401, "auth.ticket_required")) : Join(ticket, wire.Device);
        }
        if (!string.Equals(device.PublicKey, wire.Device.PublicKey, StringComparison.Ordinal))
        {
            return (0, new Refusal(409, "licence.device_business_mismatch"));
        }

        var business = records.Read(state => state.Businesses.First(candidate => candidate.Id == device.BusinessId));
        return (200, new OnboardingDeviceResponse(1, business.Id, device.DeviceId, device.Ordinal, OnboardingDeviceOutcome.AlreadyActive,
            Standing(business), null, Support, Record(business)));
    }

    /// <summary>Registers a computer with the business of the ticket's account.</summary>
    private (int, object) Join(CloudRecords.StoredTicket ticket, OnboardingDeviceRegistration wire)
        => records.Change<(int, object)>(state =>
        {
            if (state.Businesses.FirstOrDefault(candidate => candidate.AccountSubject == ticket.AccountSubject) is not { } business)
            {
                return (0, new Refusal(404, "licence.no_business_for_account"));
            }
            var device = Register(state, business.Id, wire);
            return (201, new OnboardingDeviceResponse(1, business.Id, device.DeviceId, device.Ordinal, OnboardingDeviceOutcome.Joined,
                Standing(business), null, Support, Record(business)));
        });

    /// <summary>A registered computer's check-in: recorded, and answered with its standing, never with a licence.</summary>
    private (int, object) CheckIn(HttpRequest request, byte[] body)
    {
        var (device, refusal) = Known(request, body);
        if (device is null)
        {
            return (0, refusal!);
        }

        var wire = Parse<DeviceCheckInRequest>(body);
        return records.Change<(int, object)>(state =>
        {
            var stored = state.Devices.First(candidate => candidate.DeviceId == device.DeviceId);
            stored.AppVersion = wire.AppVersion;
            stored.LastCheckInAt = Now();
            stored.CheckIns++;
            var business = state.Businesses.First(candidate => candidate.Id == stored.BusinessId);
            return (200, new DeviceCheckInResponse(1, stored.Ordinal, Standing(business), null, business.Profile.Name, 0, null,
                Support, NextCheckInSeconds));
        });
    }

    /// <summary>An edition notice or a telemetry batch from a registered computer: kept as it came.</summary>
    private (int, object) Report(HttpRequest request, byte[] body, string kind)
    {
        var (device, refusal) = Known(request, body);
        if (device is null)
        {
            return (0, refusal!);
        }
        if (kind == "edition_notice")
        {
            _ = Parse<DeviceEditionNoticeRequest>(body);
        }
        else
        {
            using var _ = JsonDocument.Parse(body);
        }

        records.Change(state =>
        {
            state.Reports.Add(new CloudRecords.StoredReport
            {
                DeviceId = device.DeviceId, Kind = kind, ReceivedAt = Now(), Body = Encoding.UTF8.GetString(body),
            });
            return 0;
        });
        return (202, new { accepted = true });
    }

    /// <summary>
    /// Replays the answer an idempotency key already got when the same device sends the same body again (with
    /// 200); the same key with another body is a conflict.
    /// </summary>
    private (int, object) Idempotent(HttpRequest request, byte[] body, Func<(int, object)> run)
    {
        var key = request.Headers["Idempotency-Key"].FirstOrDefault();
        var device = DeviceSignature.DeviceOf(request) ?? string.Empty;
        var digest = WireText.Base64Url(SHA256.HashData(body));
        if (key is not null && records.Read(state => state.Answers.FirstOrDefault(answer => answer.Key == key)) is { } earlier)
        {
            return earlier.DeviceId == device && earlier.RequestSha256 == digest
                ? (200, JsonDocument.Parse(earlier.Body).RootElement.Clone())
                : (0, new Refusal(409, "validation.idempotency_key_conflict"));
        }

        var (status, answer) = run();
        if (key is not null && status is >= 200 and < 300)
        {
            records.Change(state =>
            {
                state.Answers.Add(new CloudRecords.StoredAnswer
                {
                    Key = key, DeviceId = device, RequestSha256 = digest,
                    Body = JsonSerializer.Serialize(answer, answer.GetType(), ContractJson.Options),
                });
                return 0;
            });
        }
        return (status, answer);
    }

    /// <summary>A first-contact call is signed by the key it registers, and names the device it registers.</summary>
    private Refusal? Signed(HttpRequest request, byte[] body, OnboardingDeviceRegistration device)
        => !string.Equals(DeviceSignature.DeviceOf(request), device.DeviceId, StringComparison.OrdinalIgnoreCase)
            ? new Refusal(401, "auth.ticket_device_mismatch")
            : DeviceSignature.Check(request, body, device.PublicKey, records);

    /// <summary>
    /// The ticket a call carries, or why it was refused: one this server never issued, or whose hour is over, is
    /// expired; one issued to another device is a mismatch. A call without one has neither.
    /// </summary>
    private (CloudRecords.StoredTicket? Ticket, Refusal? Refusal) Ticketed(HttpRequest request, string deviceId)
    {
        if (request.Headers["X-Onboarding-Ticket"].FirstOrDefault() is not { } value)
        {
            return (null, null);
        }
        var ticket = records.Read(state => state.Tickets.FirstOrDefault(candidate => candidate.Value == value));
        if (ticket is null || DateTimeOffset.Parse(ticket.ExpiresAt, CultureInfo.InvariantCulture) <= DateTimeOffset.UtcNow)
        {
            return (null, new Refusal(401, "auth.ticket_expired"));
        }
        return string.Equals(ticket.DeviceBinding, deviceId, StringComparison.OrdinalIgnoreCase)
            ? (ticket, null)
            : (null, new Refusal(401, "auth.ticket_device_mismatch"));
    }

    /// <summary>
    /// The registered computer a signed call comes from, or why it was refused: not registered, or not
    /// properly signed by the key the computer registered.
    /// </summary>
    private (CloudRecords.StoredDevice? Device, Refusal? Refusal) Known(HttpRequest request, byte[] body)
    {
        var id = DeviceSignature.DeviceOf(request);
        var device = id is null ? null : records.Read(state => state.Devices.FirstOrDefault(candidate =>
            string.Equals(candidate.DeviceId, id, StringComparison.OrdinalIgnoreCase)));
        if (device is null)
        {
            return (null, new Refusal(403, "licence.not_activated"));
        }
        return DeviceSignature.Check(request, body, device.PublicKey, records) is { } refused ? (null, refused) : (device, null);
    }

    private static CloudRecords.StoredDevice Register(CloudRecords.State state, string businessId, OnboardingDeviceRegistration wire)
    {
        var device = new CloudRecords.StoredDevice
        {
            DeviceId = wire.DeviceId,
            BusinessId = businessId,
            Ordinal = state.Devices.Count(candidate => candidate.BusinessId == businessId) + 1,
            PublicKey = wire.PublicKey,
            RecoverySecretSha256 = WireText.Base64Url(SHA256.HashData(WireText.FromBase64Url(wire.RecoverySecret))),
            AppVersion = wire.AppVersion,
            Platform = wire.Platform,
            OsVersion = wire.OsVersion,
            ComputerName = wire.ComputerName,
        };
        state.Devices.Add(device);
        return device;
    }

    /// <summary>Registered, and nothing more: this server grants no trial and no licence.</summary>
    private static LicenceStanding Standing(CloudRecords.StoredBusiness business)
        => new(LicenceStandingKind.Registered, null, null, business.Edition);

    private static OnboardingBusinessRecord Record(CloudRecords.StoredBusiness business)
        => new(business.Country, business.BusinessType, new OnboardingBusinessRecordProfile(
            Name: business.Profile.Name, OwnerName: business.Profile.OwnerName, City: business.Profile.City,
            Province: business.Profile.Province, Address: business.Profile.Address, PhoneE164: business.Profile.PhoneE164,
            TaxRegistration: business.Profile.TaxRegistration));

    private static T Parse<T>(byte[] body)
        => JsonSerializer.Deserialize<T>(body, ContractJson.Options) ?? throw new JsonException("An empty body.");

    private static string Now() => Text(DateTimeOffset.UtcNow);

    private static string Text(DateTimeOffset instant) => instant.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static Task Write(HttpContext context, Refusal refusal) => Write(context, 0, refusal);

    private static async Task Write(HttpContext context, int status, object answer)
    {
        byte[] json;
        if (answer is Refusal refusal)
        {
            status = refusal.Status;
            json = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
            {
                ["error_code"] = refusal.Code,
                ["field"] = refusal.Field,
            });
        }
        else
        {
            json = JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), ContractJson.Options);
        }

        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.Body.WriteAsync(json, context.RequestAborted);
    }
}
