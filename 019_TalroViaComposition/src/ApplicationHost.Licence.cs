using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Licensing;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using FluentIcons.Common;
using BranchRoleKind = TalroVia.Application.Network.BranchRole;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>
    /// The cloud's split-brain findings, made incidents once, here, on the one clock. Every flight and
    /// sweep prints the same findings, so they are logged once for as long as the condition stands, and
    /// recording answers from the incident log rather than from memory (STAT.LAN.2).
    /// </summary>
    private async Task RecordSplitBrainAsync(
        IReadOnlyList<SplitBrainFinding> findings, CancellationToken cancellationToken)
    {
        // The digest is built from kind numbers and device ids, so a repeat of the same findings
        // leaves it unchanged and writes no log line. An empty list gives an empty digest, which
        // is logged once at Information when the findings clear.
        string digest = string.Join(
            ';', findings.Select(finding => FormattableString.Invariant($"{(int)finding.Kind}:{finding.DeviceUid:N}")));
        // Only a change in the set of findings is logged, and that includes a change back to none.
        if (digest != splitBrainLastLogged)
        {
            splitBrainLastLogged = digest;
            Diagnostics.Write(
                findings.Count > 0 ? LogLevel.Warning : LogLevel.Information,
                "sync.schedule",
                "split_brain",
                LogField.Number("conditions", findings.Count),
                LogField.Text("kinds", string.Join(',', findings.Select(static finding => finding.Kind.ToString()))));
        }

        // The in-memory set only filters findings already seen this run; the incident log's own
        // AlreadyRecorded check still decides, so a restart records nothing twice.
        List<SplitBrainFinding> fresh;
        lock (splitBrainRecorded)
            fresh = findings.Where(finding => splitBrainRecorded.Add((finding.Kind, finding.DeviceUid))).ToList();
        if (fresh.Count == 0)
            return;
        // Incident timestamps are microseconds: the effective clock's milliseconds times 1000, so
        // 1,700,000,000,000 ms is stored as 1,700,000,000,000,000.
        long detected = clock.Effective.ToUnixTimeMilliseconds() * 1000;
        try
        {
            await writer.Submit(connection =>
            {
                SqliteSyncIncidentLog log = new(connection, Ids);
                foreach (SplitBrainFinding finding in fresh)
                {
                    // Every kind other than DuplicateIdentity and TwoMasterPcs is recorded as
                    // ForeignMasterClaim.
                    SyncIncidentReason reason = finding.Kind switch
                    {
                        SplitBrainKind.DuplicateIdentity => SyncIncidentReason.DuplicateIdentity,
                        SplitBrainKind.TwoMasterPcs => SyncIncidentReason.TwoMasterPcs,
                        _ => SyncIncidentReason.ForeignMasterClaim
                    };
                    // An ordinal below 1 is raised to 1, so the incident number is always at least 1.
                    int number = Math.Max(1, finding.Ordinal);
                    if (!log.AlreadyRecorded(reason, number, finding.DeviceUid))
                        log.Record(new SyncIncident(
                            SyncIncidentKind.ImpossibleStateDisclosed, reason, number, finding.DeviceUid, detected));
                }

                // The returned count is what the writer's Submit yields; the incidents themselves are
                // written inside the callback.
                return fresh.Count;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Findings that were not written are forgotten, so a later pass offers them again.
            lock (splitBrainRecorded)
                foreach (SplitBrainFinding finding in fresh)
                    splitBrainRecorded.Remove((finding.Kind, finding.DeviceUid));
            throw;
        }
    }

    internal IDeviceCheckInStore CheckInStore => checkInStore ??= new SqliteDeviceCheckInStore(writer);

    private bool CanCheckLicence => CheckInService is not null;

    /// <summary>
    /// The client's claim, read from what the laptop itself keeps: no network. Null when the laptop holds
    /// no such claim. Re-read on every rejudgement.
    /// </summary>
    private LicenceStanding? ClientStanding()
    {
        LanClientLicence? claim = null;
        // The claim stays null unless ReadLanClientLicence fills it in.
        ReadLanClientLicence(ref claim);
        if (claim is null)
            return null;
        DateTimeOffset now = EntitlementTime.Effective;
        // Observed on every rejudgement (MAST-CL.6).
        licenceMemory?.Observe(claim.RelayedToken, null, now, false);
        return LanClientStandings.Build(
            claim.InForce, claim.MasterName, claim.SupportWhatsApp, claim.BusinessName, claim.LocksFrom, claim.TrialEnd,
            licenceMemory?.GetView(),
            licenceEvidence?.Current ?? LicenceEvidence.None,
            now);
    }

    /// <summary>
    /// Build configuration's verdict on the whole machine, or null. Asked before any other claim.
    /// </summary>
    private static LicenceStanding? DevStanding() => DevLicence.Standing();

    /// <summary>
    /// Forces a licence check for the laptop's own claim -- the LAN client's check, or otherwise the
    /// device check-in. Null when there is neither.
    /// </summary>
    private Func<Task<LicenceCheckOutcome>>? LicenceCheckForThisComputer()
    {
        Func<Task<bool?>>? check = null;
        CheckLanClientLicence(ref check);
        if (check is not null)
            // Check the claim, then judge the licence again from what the check left behind.
            return async () =>
            {
                // ConfigureAwait(true) resumes on the caller's context, so JudgeLicence can apply
                // to the shell directly when called from the UI thread.
                bool? confirmed = await check().ConfigureAwait(true);
                JudgeLicence(LicenceBoundary.LicenceCheck);
                return confirmed switch
                {
                    true => LicenceCheckOutcome.Activated,
                    false => LicenceCheckOutcome.NotYet,
                    null => LicenceCheckOutcome.Unreachable
                };
            };
        // With no LAN-client check, the device check-in is used if a check-in service exists;
        // otherwise there is no check at all.
        return CanCheckLicence ? CheckLicenceNowAsync : null;
    }

    internal LicenceGate LicenceGate => licenceGate ??= new LicenceGate(
        LoadLicenceForGate,
        new SqliteLicenceBindingStore(writer),
        EntitlementTime, Audit, SystemIdentity.SystemActorUid, () => BranchUid,
        () => Launch.DeviceUid is { } device ? Licence.LoadAside(device, Clock.Effective) : null,
        TelephoneStore,
        () => CheckInStore.Read(),
        () => DevStanding() ?? ClientStanding(),
        licenceMemory,
        licenceEvidence);

    /// <summary>
    /// The telephone claim's store, shared by everything that reads or writes it.
    /// </summary>
    internal SqliteTelephoneCeremonyStore TelephoneStore =>
        telephoneStore ??= new SqliteTelephoneCeremonyStore(writer);

    /// <summary>
    /// The one interpretation of <c>SystemIdentity.Edition</c>, shared by the presentation and every
    /// support side effect (ONBOARD.11).
    /// </summary>
    internal static ProductEdition? BuildEdition => ProductEditions.Parse(SystemIdentity.Edition);

    /// <summary>The build edition, or Basic where the stamp names none.</summary>
    internal static ProductEdition BuildEditionOrBasic => BuildEdition ?? ProductEdition.Basic;

    /// <summary>
    /// <paramref name="computerName"/> is an override for the line's own name; without it the name comes
    /// from the access setup store.
    /// </summary>
    private LicenceSettingsViewModel ComposeLicenceFacts(Func<string?>? computerName = null)
        => new(
            InterfaceLanguages,
            () => FormatterNow(),
            () => LicenceGate.Current,
            () => EntitlementTime.Effective,
            BuildEdition,
            LicenceCheckForThisComputer(),
            // THIS line's own authored name, not the master's.
            computerName ?? (() => AccessSetupStore.Read()?.State.ComputerName));

    /// <summary>
    /// First read this run is the startup judgement and re-reads nothing; every later one reloads the
    /// persisted licence.
    /// </summary>
    private LicenceLifecycleResult LoadLicenceForGate()
    {
        // The first call hands back the startup judgement as it is. Every later call reloads from
        // storage.
        if (!licenceJudgedOnce)
        {
            licenceJudgedOnce = true;
            return LicenceState;
        }

        // With no device uid there is nothing persisted to load, so the load is refused.
        if (Launch.DeviceUid is not { } device)
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.MissingLocalLicence);
        return Licence.LoadPersisted(device, Clock.Effective);
    }

    /// <summary>
    /// Settles when this process's current licence rejudgement has settled. Already complete when no run
    /// has been requested.
    /// </summary>
    public Task LicenceRejudgement => licenceRejudge?.Completion ?? Task.CompletedTask;

    /// <summary>
    /// Reruns the current machine judgement off the UI thread, then adopts the result with a guard.
    /// Requests coalesce (MAST-CL.1).
    /// </summary>
    private void RejudgeLicence()
    {
        (licenceRejudge ??= new CoalescedRun(RejudgeLicenceOffTheUiThread)).Request();
    }

    private void RejudgeLicenceOffTheUiThread()
    {
        LicenceStanding standing;
        try
        {
            // The judgement runs off the UI thread and touches no shell. The result is posted back
            // to the UI thread for adoption.
            standing = LicenceGate.Judge(LicenceBoundary.BlockedAction);
        }
        catch (Exception failure)
        {
            // A failure is rethrown on the UI thread with its original stack trace, so it is not
            // lost on the worker. Once disposed, it is dropped.
            if (!disposed)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ExceptionDispatchInfo.Throw(failure));

            return;
        }

        if (!disposed)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyRejudgedLicence(standing));
    }

    /// <summary>
    /// Guarded adoption of a background judgement: if the gate's current standing no longer agrees with
    /// it on being locked, this stale one is dropped.
    /// </summary>
    private void ApplyRejudgedLicence(LicenceStanding standing)
    {
        if (disposed || shell is not { } composed)
            return;

        LicenceStanding current = LicenceGate.Current;
        // A background result is adopted only if it agrees with the gate's current standing on
        // being locked. Otherwise the two raced and this result is stale.
        if (current.IsLocked != standing.IsLocked)
            return;

        // The gate's current standing is what gets applied; the background standing only serves to
        // check that it is not stale.
        bool restrict = current.RestrictsAt(LicenceBoundary.BlockedAction, composed.IsSalesOnly);
        ApplyLicenceToShell(composed, current, restrict);
        // Sales and the licence page are already reachable under a sales-only restriction, so the screen
        // stays where it is.
        if (!restrict || licenceShownDestination is NavigationDestination.Sales or NavigationDestination.SetupLicence)
            return;
        // A surface that draws no shell keeps its own chrome (WNFIN4).
        if (!Permissions.UserUid.HasValue || composed.IsChromeless || showScreen is null)
            return;
        // A locked register sells already; the licence page then frames the remedy above it.
        showScreen(ComposeDestination(NavigationDestination.SetupLicence));
        // The cue is sounded only after the screen has been switched to the licence page.
        AnnounceLockedDestination();
    }

    /// <summary>
    /// Leading with an audible cue (ADR-033), then the locked-area alert on the shell.
    /// </summary>
    private void AnnounceLockedDestination()
    {
        ScanSounds.Report(ProductEntryOutcome.Unavailable);
        ComposeShell().RaiseAlert(LockedActionText.Alert(InterfaceLanguages, LockedAction.BackOffice));
    }

    /// <summary>
    /// Whether a sale-blocking boundary must refuse. Once a judgement has been made, a blocked standing
    /// whose lock has not arrived yet lets the action through without judging again (MAST-CL.5a).
    /// </summary>
    private bool RefusesBlockedAction()
    {
        // Before the first judgement there is no current standing to trust, so this shortcut is
        // skipped.
        if (licenceJudgedOnce)
        {
            LicenceStanding standing = LicenceGate.Current;
            bool blockedNow = standing is { Kind: LicenceStandingKind.ConfirmComputer };
            // A computer awaiting confirmation with its lock still in the future means the action is allowed
            // without judging again.
            if (blockedNow && !standing.LocksAt(EntitlementTime.Effective))
                return false;
        }

        // Every other case pays for a full judgement, which also pushes the result to the shell.
        return JudgeLicence(LicenceBoundary.BlockedAction).IsLocked;
    }

    /// <summary>
    /// Each run re-arms the next from the response's delay, so the cadence follows cloud config
    /// (NFIN.5, NFIN.7); a failed run falls back to the default cadence.
    /// </summary>
    private async Task ScheduledCheckInAsync()
    {
        // The default cadence is set up front, so a run without a check-in service still re-arms.
        var every = DeviceCheckInService.Every;
        try
        {
            if (CheckInService is { } service)
                every = (await service.CheckInAsync(CheckInReason.Scheduled).ConfigureAwait(false)).NextDelay;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or HttpRequestException or TaskCanceledException)
        {
            // Whatever is transient re-arms through the same path as everything else.
            every = DeviceCheckInService.Every;
        }

        // The timer is always re-armed, after success and after a transient failure alike. Any
        // other exception skips this line, and the schedule then stops.
        Rearm(every);
    }

    /// <summary>
    /// Re-arms the schedule at whatever delay the response asked for (NFIN.5).
    /// </summary>
    private void Rearm(TimeSpan next)
    {
        try
        {
            // A one-shot period (InfiniteTimeSpan) means each run has to re-arm the next one
            // itself.
            licenceCheckTimer?.Change(next, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // Dispose won the race; the schedule is over either way.
        }
    }

    /// <summary>
    /// Installed as a licence transport bound to this device's public key (DCL.1).
    /// </summary>
    private LicenceLifecycleResult AcceptCheckInToken(string token)
    {
        // A missing public key is refused as NoDeviceUid; the result has no separate failure for
        // it.
        byte[]? my = new DeviceKeyPairStore(Location.KeyringFolder, DeviceKeyring).LoadOrCreatePublicKey();
        if (my is null)
            return LicenceLifecycleResult.Refused(LicenceLifecycleFailure.MissingLocalLicence);
        return AcceptLicenceTransport(token, DeviceIdentity.BindingFromSpki(my));
    }

    /// <summary>
    /// The single decision point every boundary asks (MAST-CL.0). Pushes the entitlement down to the
    /// shell, on the UI thread (MAST-CL.0a).
    /// </summary>
    private LicenceStanding JudgeLicence(LicenceBoundary boundary)
    {
        LicenceStanding standing = LicenceGate.Judge(boundary);
        // The restriction is worked out even when no shell exists yet; without a shell it is
        // simply not applied.
        bool restrict = standing.RestrictsAt(boundary, shell?.IsSalesOnly ?? false);
        if (shell is not { } composed)
            return standing;

        // The shell is only changed on the UI thread. From a worker thread the change is posted
        // instead.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            ApplyLicenceToShell(composed, standing, restrict);
        else
            // The standing may have been replaced in the meantime; only the current one is applied
            // (ADR-030).
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A posted apply is dropped if another judgement has replaced the gate's current
                // standing by the time it runs.
                if (ReferenceEquals(LicenceGate.Current, standing))
                    ApplyLicenceToShell(composed, standing, restrict);
            });
        return standing;
    }

    /// <summary>
    /// Publishes a standing -- its restriction and its status item -- onto a shell. UI thread.
    /// </summary>
    private void ApplyLicenceToShell(ShellViewModel composed, LicenceStanding standing, bool restrict)
    {
        composed.RestrictToSales(restrict);
        // The click action is set only when there is a status item. A standing awaiting
        // confirmation opens the confirmation screen; every other standing opens activation.
        composed.SetLicenceCondition(
            standing.HasStatusItem ? () => LicenceItemText(standing) : null,
            !standing.HasStatusItem ? null : standing.OpensConfirmation ? () => OpenConfirmComputer(standing) : () => OpenActivateLicence(standing),
            LicenceItemGlyph(standing));
    }

    /// <summary>
    /// The status item's mark follows the standing: a lock for a pending computer confirmation,
    /// and the caution triangle otherwise.
    /// </summary>
    private static Symbol LicenceItemGlyph(LicenceStanding standing) => standing.Kind switch
    {
        LicenceStandingKind.ConfirmComputer or LicenceStandingKind.ConfirmComputerLapsed => Symbol.LockClosed,
        _ => Symbol.Warning
    };

    /// <summary>
    /// The status item's text, priced by the standing's own deadline (OTA-EVAL.2).
    /// </summary>
    private string LicenceItemText(LicenceStanding standing) =>
        LicenceStatusItem.Text(InterfaceLanguages, FormatterNow(), standing, EntitlementTime.Effective);

    /// <summary>
    /// The "Activate licence" screen (LIC.6).
    /// </summary>
    private void OpenActivateLicence(LicenceStanding standing)
    {
        var activate = new ActivateLicenceViewModel(
            InterfaceLanguages, FormatterNow(), standing, EntitlementTime.Effective,
            standing.BusinessName ?? BusinessNameOf(BusinessProfiles.Read()),
            // The current licence token's business wins over the datastore seal (ONBOARD.26).
            LicenceState.Token?.Claims.BusinessId ?? DatastoreSeal.Read()?.BusinessId,
            TryOpenWhatsAppAsync,
            new AvaloniaClipboardWriter(() => MainWindow()),
            LicenceCheckForThisComputer(),
            // A LAN client has no telephone route of its own.
            standing.IsLanClient ? null : ComposeActivateByPhone(),
            () => JudgeLicence(LicenceBoundary.LicenceCheck).Kind == LicenceStandingKind.Active,
            BuildEdition);

        ShowInShell(new ActivateLicenceSurface(activate), activate);
    }

    /// <summary>
    /// The telephone rung's activation (WIFI.3): null without the access cloud, without a device, or on a
    /// LAN client, whose licence comes from its master.
    /// </summary>
    private TelephoneActivation? ComposeActivateByPhone()
    {
        if (AccessCloud is null || Launch.DeviceUid is not { } device)
            return null;
        // The branch role is read with a blocking wait on the calling thread.
        BranchRoleKind role = BranchRole.CurrentAsync(CancellationToken.None).GetAwaiter().GetResult();
        if (role == BranchRoleKind.Client)
            return null;
        return BuildTelephoneActivation(device);
    }

    /// <summary>
    /// The whole telephone rung over one device's keys and events.
    /// </summary>
    private TelephoneActivation BuildTelephoneActivation(Guid device)
    {
        return new TelephoneActivation(
            TelephoneCeremonyFor(),
            TelephoneStore,
            device,
            () => Licence.LoadPersisted(device, Clock.Effective).Token?.Claims.TokenId,
            Audit,
            () => Permissions.UserUid ?? SystemIdentity.SystemActorUid,
            () => BranchUid,
            Clock,
            () => licenceMemory?.NoteTelephoneActivation(EntitlementTime.Effective));
    }

    private TelephoneActivation? BuildTelephoneActivation()
    {
        if (Launch.DeviceUid is not { } device)
            return null;
        return BuildTelephoneActivation(device);
    }

    /// <summary>
    /// The telephone setup screen and its model.
    /// </summary>
    internal (TelephoneSetupViewModel Model, TelephoneSetupView View) ComposeTelephoneSetup(
        Func<AccessSetupState?> state,
        Func<Guid?> deviceId,
        ITelephoneSetupCompletion? completion,
        Action<string>? announce,
        Action? back)
    {
        TelephoneSetupViewModel model = new(
            InterfaceLanguages,
            new TelephoneSetup(TelephoneCeremonyFor(), TelephoneStore, state, deviceId, Clock),
            completion,
            new AvaloniaExternalLauncher(() => MainWindow()),
            new AvaloniaClipboardWriter(() => MainWindow()),
            announce, back);
        return (model, new TelephoneSetupView(model));
    }

    /// <summary>
    /// The ticketless registration over the telephone store and the scheduler (MAST-CL.9).
    /// </summary>
    internal TicketlessRegistration ComposeTicketlessRegistration(
        IAccessCloudClient cloud, Func<CancellationToken, Task<CreateBusinessRequest>> request,
        Func<BusinessCreated, CancellationToken, Task<bool>> accept)
        => new(cloud, request, accept, TelephoneStore, Scheduler);

    private TelephoneCeremony TelephoneCeremonyFor() =>
        new(TelephoneStore, new CloudRecoverySecretStore(Location.KeyringFolder, DeviceKeyring), Ids, Clock);

    /// <summary>
    /// The computer confirmation (ONBOARD.11): available only with the access cloud, its identify
    /// requests and a build edition.
    /// </summary>
    private void OpenConfirmComputer(LicenceStanding standing)
    {
        // All three must be present for the confirmation to be built. Otherwise the screen opens
        // with no confirm action.
        ComputerConfirmation? confirmation = AccessCloud is { } cloud
                                             && AccessIdentifyRequests is { } identify
                                             && BuildEdition is { } edition
            ? new ComputerConfirmation(
                GoogleReauthentication, identify, cloud,
                new PlatformSoftFingerprintSource(PlatformReadings.ForThisComputer()), CheckInStore,
                AcceptCheckInToken,
                // Asked after each wire action rather than passed as a flag (ONBOARD.26).
                () => JudgeLicence(LicenceBoundary.LicenceCheck),
                edition,
                // The user this session is acting as, or the system actor (ADR-024).
                Permissions.UserUid ?? SystemIdentity.SystemActorUid,
                Ids.NewId())
            : null;
        ConfirmComputerViewModel confirm = new(
            InterfaceLanguages, FormatterNow(), standing, () => EntitlementTime.Effective,
            confirmation is { IsAvailable: true } ? confirmation.ConfirmAsync : null);
        // The announcement rides the interface alert channel.
        confirm.Announced += (_, text) => Notifier.Info(text);

        ShowInShell(new ConfirmComputerSurface(confirm), confirm);
    }

    private static void ShowInShell(ModalSurface surface, object model)
    {
        // Without a ShellWindow as the main window, nothing is shown and the model's close request
        // is never wired.
        if (MainWindow() is not ShellWindow shell)
            return;

        // Only these two model types get their close request wired to close the modal.
        if (model is ActivateLicenceViewModel activate)
            activate.CloseRequested += (_, _) => shell.CloseModal(surface);
        else if (model is ConfirmComputerViewModel confirm)
            confirm.CloseRequested += (_, _) => shell.CloseModal(surface);
        shell.ShowModal(surface);
    }
}
