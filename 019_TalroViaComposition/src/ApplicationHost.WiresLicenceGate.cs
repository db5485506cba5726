using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Domain.Licensing;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Stores;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>The right-rail check now: asks the server, re-arms the next check-in and
    /// hands the answer (online or offline) straight back to the card.</summary>
    private async Task<LicenceCheckOutcome> CheckLicenceNowAsync()
    {
        // With no check-in service there is no server to ask, so the card is told it is unreachable
        // and nothing is re-armed.
        DeviceCheckInService? service = CheckInService;
        if (service is null)
        {
            return LicenceCheckOutcome.Unreachable;
        }
        DeviceCheckInOutcome outcome =
            await service.CheckInAsync(CheckInReason.CheckNow).ConfigureAwait(true);
        // Re-arming before returning keeps the scheduled check-in counted from this manual check
        // rather than from the previous one.
        Rearm(outcome.NextDelay);
        return outcome.Answer;
    }

    /// <summary>
    /// Accepts an issued licence only if it belongs to this business and its seat is this
    /// device's own. A device without its UID or public key cannot hold the seat.
    /// </summary>
    private IssuedLicenceVerdict AcceptIssuedLicence(IssuedLicenceToken token, Guid businessId)
    {
        // Every refusal caused by the device itself records the binding as managed first; only a
        // business mismatch returns without touching the binding store.
        if (Launch.DeviceUid is not { } deviceUid)
        {
            new SqliteLicenceBindingStore(writer).RecordManaged(Clock.Effective);
            return IssuedLicenceVerdict.Refused;
        }
        byte[]? publicKey = new DeviceKeyPairStore(Location.KeyringFolder, DeviceKeyring).LoadOrCreatePublicKey();
        if (publicKey is null)
        {
            new SqliteLicenceBindingStore(writer).RecordManaged(Clock.Effective);
            return IssuedLicenceVerdict.Refused;
        }
        byte[] binding = DeviceIdentity.BindingFromSpki(publicKey);
        // The business is compared only when the token decodes; a token that cannot be inspected
        // falls through to the transport check.
        if (Licence.Inspect(token.Token,
                new LicenceValidationContext(deviceUid, binding, Clock.Effective)).Token is { } decoded
            && decoded.Claims.BusinessId != businessId)
        {
            return IssuedLicenceVerdict.ForAnotherBusiness;
        }
        if (AcceptLicenceTransport(token.Token, binding).Accepted)
        {
            return IssuedLicenceVerdict.Accepted;
        }
        // A refused token records the binding as managed before answering the mismatch.
        new SqliteLicenceBindingStore(writer).RecordManaged(Clock.Effective);
        return IssuedLicenceVerdict.Refused;
    }

    /// <summary>
    /// A telephone-first business's first registration, held until the account exists.
    /// It is attempted exactly once per launch.
    /// </summary>
    private async Task RunTelephoneRegistrationIfNeededAsync(TicketlessRegistration registration, CancellationToken token)
    {
        // The compare-exchange claims the slot for the first caller only, so concurrent or
        // repeated calls in the same launch return without running.
        if (!registration.IsNeeded || Interlocked.CompareExchange(ref telephoneRegistration, registration, null) is not null)
        {
            return;
        }
        await registration.RunAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts the first registration's trial when the server answers: the datastore must
    /// not belong to another business and the trial must be accepted on this device; the
    /// seal then follows the business and a pending registration is cleared.
    /// </summary>
    private bool AcceptTelephoneRegistration(BusinessCreated created)
    {
        // The eligible state requires that no other business is present.
        DatastoreSeal? seal = DatastoreSeal.Read();
        // A seal with no business id, or no seal at all, does not block; only a different business
        // does.
        if (seal is not null && seal.BusinessId is { } present && present != created.BusinessId)
        {
            return false;
        }
        if (created.IssuedTrial is { } issued
            && IssuedLicence is { } acceptor
            && acceptor.Accept(issued, created.BusinessId) == IssuedLicenceVerdict.Accepted)
        {
            // Sealing can still lose a race with another business after the trial was accepted,
            // and then the registration is refused.
            if (DatastoreSeal.Seal(created.BusinessId, DatastoreSealSource.TelephoneSetup, Clock.Effective)
                == DatastoreSealVerdict.SealedToAnotherBusiness)
            {
                return false;
            }
            StoredAccessSetup? persisted = AccessSetupStore.Read();
            // With no stored access setup there is no pending flag to clear, so success does not
            // depend on it.
            if (persisted is not null)
            {
                AccessSetupStore.Save(persisted.State with { RegistrationPending = false }, Clock.Effective);
            }
            return true;
        }
        return false;
    }

}
