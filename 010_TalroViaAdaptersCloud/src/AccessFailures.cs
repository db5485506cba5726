using System.Text.Json;
using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// The client's reading of a refused access answer, kept apart from
/// <see cref="AccessCloudHttpClient"/> so the decision is pure and testable.
/// Every refusal that changes behaviour is answered by its own
/// <c>error_code</c>; a failure without one is answered by the status class
/// alone, and a <c>validation.invalid_field</c> answer's <c>field</c> survives.
/// </summary>
public static class AccessFailures
{
    /// <summary>
    /// Classifies one answer that is not a success the call expected.
    /// <paramref name="sentTicket"/> is whether the request carried the
    /// chosen-name ticket, which is what turns an expired ticket into the
    /// recover-from-scratch answer rather than a bare no-answer.
    /// </summary>
    public static AccessCallFailure From(int status, ReadOnlySpan<byte> body, TimeSpan? retryAfter, bool sentTicket)
    {
        var (code, field) = ReadError(body);
        var kind = code switch
        {
            // The chosen-name flow recovers from scratch; every other post
            // carried no ticket, so the same code is not its answer there.
            "auth.ticket_expired" => sentTicket ? AccessCallFailureKind.TicketExpired : AccessCallFailureKind.Unreachable,
            "device.replayed_nonce" => AccessCallFailureKind.Unreachable,
            "device.revoked" => AccessCallFailureKind.DeviceRevoked,
            "validation.invalid_field" => AccessCallFailureKind.FieldRejected,
            "licence.trial_used_on_this_computer" => AccessCallFailureKind.TrialUsedOnThisComputer,
            "licence.business_exists" => AccessCallFailureKind.BusinessExists,
            "auth.ticket_required" => AccessCallFailureKind.TicketRequired,
            "auth.ticket_device_mismatch" => AccessCallFailureKind.TicketDeviceMismatch,
            "licence.no_business_for_account" => AccessCallFailureKind.NoBusinessForAccount,
            "licence.device_business_mismatch" => AccessCallFailureKind.DeviceBusinessMismatch,
            "licence.not_activated" => AccessCallFailureKind.NotActivated,
            "validation.idempotency_key_conflict" => AccessCallFailureKind.IdempotencyKeyConflict,
            "auth.invalid_id_token" => AccessCallFailureKind.IdTokenRefused,
            "auth.email_unverified" => AccessCallFailureKind.EmailUnverified,
            "device.clock_skew" => AccessCallFailureKind.ClockSkew,
            "auth.rate_limited" => AccessCallFailureKind.RateLimited,
            _ => status switch
            {
                // A throttled answer without its own code is still rate
                // limiting.
                429 => AccessCallFailureKind.RateLimited,
                >= 500 => AccessCallFailureKind.Unreachable,
                _ => AccessCallFailureKind.Other,
            },
        };
        return new AccessCallFailure(
            kind,
            code,
            kind == AccessCallFailureKind.FieldRejected ? field : string.Empty,
            kind == AccessCallFailureKind.RateLimited ? retryAfter : null,
            status);
    }

    /// <summary>Reads the wire error envelope, or empty strings when none.</summary>
    private static (string Code, string Field) ReadError(ReadOnlySpan<byte> body)
    {
        // An empty body, common on 5xx or 429 answers, yields no code so classification falls to
        // the status.
        if (body.IsEmpty)
        {
            return (string.Empty, string.Empty);
        }
        try
        {
            // ParseValue reads only the first JSON value; text after it is not examined.
            var reader = new Utf8JsonReader(body);
            using var document = JsonDocument.ParseValue(ref reader);
            // A top-level array or string is not an envelope and yields no code.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return (string.Empty, string.Empty);
            }
            // A non-string error_code, such as a number, is ignored rather than converted.
            var code = document.RootElement.TryGetProperty("error_code", out var codeElement)
                       && codeElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? codeElement.GetString() ?? string.Empty
                : string.Empty;
            var field = document.RootElement.TryGetProperty("field", out var fieldElement)
                        && fieldElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? fieldElement.GetString() ?? string.Empty
                : string.Empty;
            return (code, field);
        }
        catch (JsonException)
        {
            return (string.Empty, string.Empty);
        }
    }
}
