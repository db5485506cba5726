using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// The page a <strong>new till</strong> uses to join an existing shop. It lists the Master PCs that are listening on the network, or one found at an address typed by hand. I choose one and type the code the Master PC shows, and this machine joins that shop.
///
/// Finding runs against a clock: once <see cref="SearchWindow"/> has passed without an answer, the list stops saying "looking" and says that none was found. Each refusal of a code gets its own sentence, because each asks the cashier to do something different.
///
/// A wrong code is allowed five times; the refusal says how many tries are left, and when they run out the code is cleared and "too many wrong tries" is shown.
/// </summary>
[EditionFeature(Feature.MultiTillNetwork)]
public sealed class ConnectToMasterPcViewModel : LocalisedViewModel, IAccessPageStart, IDisposable
{
    // Five, and the refusal says how many are left ("4 tries left").
    private const int TriesPerCode = 5;

    /// <summary>How long the page keeps saying "searching" before it says that none was found.</summary>
    public static readonly TimeSpan SearchWindow = TimeSpan.FromSeconds(7);

    /// <summary>How often the screen re-reads what the finding has heard.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(1);

    private readonly ILocaliser localiser;
    private readonly IAccessPageNavigator navigator;
    private readonly IMasterPcConnector connector;
    private readonly TimeProvider time;
    private readonly Func<MasterPcFound, bool, Task> connected;
    private readonly Action signIn;
    private readonly UiPost post = new();
    private readonly CancellationTokenSource cancellation = new();
    private ITimer? timer;
    private DateTimeOffset startedAt;
    private bool searched;
    private bool listening;
    private ConnectToMasterPcFace face = ConnectToMasterPcFace.Choose;

    // ── what the rules say ─────────────────────────────────────────────────────────────────

    // The tries remaining are remembered against the shop they were spent on — so retyping at the same shop goes on counting down, while choosing a different shop starts the count again.
    private int wrongTries;
    /// <summary>
    /// The shop the tries were spent against, matched by device uid; a different uid on the next
    /// connect resets the count to zero.
    /// </summary>
    private Guid triedAgainst;

    private MasterPcChoice? selected;
    private MasterPcFound? joined;
    private bool pending;
    private MasterPcConnectStage? stage;
    private bool disposed;

    // ── a Master PC found by its address ──────────────────────────────────────────────────

    private MasterPcFound? typedMaster;
    private bool looking;
    private string typedAddress = string.Empty;
    private string addressStatus = string.Empty;

    public ConnectToMasterPcViewModel(
        ILocaliser localiser,
        IAccessPageNavigator navigator,
        IMasterPcConnector connector,
        TimeProvider time,
        Func<MasterPcFound, bool, Task> connected,
        Action signIn)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(connector);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(connected);
        ArgumentNullException.ThrowIfNull(signIn);

        this.localiser = localiser;
        this.navigator = navigator;
        this.connector = connector;
        this.time = time;
        this.connected = connected;
        this.signIn = signIn;

        // The typed code is checked by the pairing code rule; refusals from the connector are
        // shown on this same field.
        Code = new InputField(new PairingCodeRule(), localiser);

        // Empty until Resolve.
        Heading = Lede = ListLabel = ListStatus = CodeLabel = CodeName = CodeHint = CodePlaceholder = ConnectLabel = BackLabel = BackKey = PrimaryKey = ConnectingHeading = PendingLine = ConnectedHeading = ConnectedLine = SignInLabel = string.Empty;
        Stages = Array.Empty<ChecklistStage>();

        // Fills every caption and calls Redraw; the list stays empty until Begin starts listening.
        Resolve();
    }

    // ── the address ───────────────────────────────────────────────────────────────────────

    public string AddressLabel => localiser.Text(SetupNetworkStringKeys.AddrLabel);

    public string AddressExample => localiser.Text(SetupNetworkStringKeys.AddrExample);

    public string AddressHint => localiser.Text(SetupNetworkStringKeys.AddrHint);

    public string LookLabel => localiser.Text(SetupNetworkStringKeys.AddrLook);

    /// <summary>The address or host name of a Master PC, typed by hand.</summary>
    public string TypedAddress
    {
        get => typedAddress;
        set
        {
            // Null is stored as empty so LookAsync can always call Trim on it.
            typedAddress = value ?? string.Empty;
            Notify(nameof(TypedAddress));
        }
    }

    /// <summary>What the last look at the typed address found.</summary>
    public string AddressStatus => addressStatus;

    public bool HasAddressStatus => addressStatus.Length > 0;

    /// <summary>True while no look is running and the page is choosing.</summary>
    public bool CanLook => !looking && IsChoosing;

    /// <summary>Looks for a Master PC at the typed address; one found there joins the list.</summary>
    public async Task LookAsync()
    {
        // One look at a time, and only while choosing; a click during joining does nothing.
        if (looking || !IsChoosing) return;

        looking = true;
        Notify(nameof(CanLook));
        try
        {
            // Resumes on the UI context, so the status and list updates below run where the view
            // reads them.
            var result = await connector.FindAtAddressAsync(typedAddress.Trim(), cancellation.Token).ConfigureAwait(true);

            // Found alone is not enough; the result must also carry both the peer and the beacon
            // to build a row from.
            if (result is { Verdict: ManualAddressVerdict.Found, Peer: { } peer, Beacon: { } beacon })
            {
                typedMaster = new MasterPcFound(
                    new UnpairedPeer(
                        peer.Advertisement.DeviceUid,
                        peer.Advertisement.BranchUid,
                        peer.Advertisement.Ordinal,
                        peer.Advertisement.Name,
                        peer.Address,
                        peer.Advertisement.ChannelPort),
                    beacon.ShopName,
                    peer.Advertisement.InstallEpoch);

                var name = string.IsNullOrWhiteSpace(peer.Advertisement.Name)
                    ? localiser.Text(SetupNetworkStringKeys.MasterUnknownName)
                    : peer.Advertisement.Name!;
                SetAddressStatus(localiser.Text(SetupNetworkStringKeys.AddrFound, Named(("name", name), ("address", result.Address))));
                // A Master PC is now known, so the search counts as over and the list will show it
                // instead of "searching".
                searched = true;
                return;
            }

            // A failed look drops any Master PC found by an earlier look, so it leaves the list on
            // the next redraw.
            typedMaster = null;
            SetAddressStatus(localiser.Text(AddressWord(result), Named(("address", result.Address), ("host", typedAddress.Trim()))));
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes only from Dispose; the status is cleared rather than reporting a
            // failure.
            SetAddressStatus(string.Empty);
        }
        finally
        {
            looking = false;
            Notify(nameof(CanLook));
            // Redraws in every case, so a newly found Master PC joins the list, or a dropped one
            // leaves it, at once.
            Redraw();
        }
    }

    // ── the page ──────────────────────────────────────────────────────────────────────────

    /// <summary>The Master PCs heard on the network, with the one found at a typed address.</summary>
    public ObservableCollection<MasterPcChoice> Masters { get; } = new();

    /// <summary>The one I've chosen, and the one the code is for. Chosen for me only when the list holds exactly one.</summary>
    public MasterPcChoice? Selected
    {
        get => selected;
        set
        {
            if (selected == value) return;
            selected = value;
            Notify();
        }
    }

    /// <summary>The code the Master PC is showing somewhere in the building.</summary>
    public InputField Code { get; }

    public ConnectToMasterPcFace Face => face;

    /// <summary>Choosing which shop, with the code to hand.</summary>
    public bool IsChoosing => face == ConnectToMasterPcFace.Choose;

    /// <summary>The machine is joining — the page holds still and says what it's doing.</summary>
    public bool IsConnecting => face == ConnectToMasterPcFace.Connecting;

    /// <summary>The shop is mine.</summary>
    public bool IsConnected => face == ConnectToMasterPcFace.Connected;

    // The words below are empty until the constructor's Resolve call.
    public string Heading { get; private set; }

    public string Lede { get; private set; }

    /// <summary>The heading over the list of shops.</summary>
    public string ListLabel { get; private set; }

    /// <summary>What the list says while it is empty — "looking" first, then, once the search window has passed or listening could not start, "found none".</summary>
    public string ListStatus { get; private set; }

    /// <summary>True while the list has nothing in it to show.</summary>
    public bool ShowsListStatus => Masters.Count == 0;

    /// <summary>True when the search is over without an answer.</summary>
    public bool NoneFound => Masters.Count == 0 && searched;

    /// <summary>True while the list is empty and the search is still going on.</summary>
    public bool IsSearching => Masters.Count == 0 && !searched;

    /// <summary>The code's name with the required mark.</summary>
    public string CodeLabel { get; private set; }

    /// <summary>The code's bare name.</summary>
    public string CodeName { get; private set; }

    public string CodeHint { get; private set; }

    public string CodePlaceholder { get; private set; }

    public string ConnectLabel { get; private set; }

    /// <summary>The Back caption, with the Escape and Enter key names for the footer.</summary>
    public string BackLabel { get; private set; }

    public string BackKey { get; private set; }

    public string PrimaryKey { get; private set; }

    /// <summary>Which Master PC this machine is joining, while it's joining.</summary>
    public string ConnectingHeading { get; private set; }

    /// <summary>The stages of joining, each done, running or pending.</summary>
    public IReadOnlyList<ChecklistStage> Stages { get; private set; }

    public string ConnectedHeading { get; private set; }

    /// <summary>Which shop this machine now belongs to.</summary>
    public string ConnectedLine { get; private set; }

    /// <summary>The line shown once joined while the shop is still pending.</summary>
    public string PendingLine { get; private set; }

    public bool ShowsPending => pending;

    public string SignInLabel { get; private set; }

    // ── lifecycle ──────────────────────────────────────────────────────────────────────────

    /// <summary>Starts listening and starts the clock the "searching" text is measured against.</summary>
    public void Begin()
    {
        startedAt = time.GetUtcNow();

        // Re-reads what the finding has heard on every tick.
        timer = time.CreateTimer(_ => post.Run(Redraw), null, RefreshEvery, RefreshEvery);

        ListenAsync();
    }

    /// <summary>
    /// Joins the selected shop with the code typed, reporting each stage as it is reached.
    /// </summary>
    public async Task ConnectAsync()
    {
        // Guards against a second join while one is running or after the shop is joined.
        if (!IsChoosing) return;

        // Commits the typed code before it is read.
        Code.Commit();

        var choice = selected;
        if (choice is null)
        {
            Code.Refuse(localiser.Text(MasterPcStringKeys.ChooseFirst));
            return;
        }

        // Example: three wrong tries at shop A, then choosing shop B, starts B at zero; going back
        // to A also starts at zero.
        if (triedAgainst != choice.Found.Peer.DeviceUid)
        {
            triedAgainst = choice.Found.Peer.DeviceUid;
            wrongTries = 0;
        }

        ShowFace(ConnectToMasterPcFace.Connecting);
        // Set before the await so the checklist shows its first row running while the code is
        // sent.
        stage = MasterPcConnectStage.CheckingCode;
        ConnectingHeading = localiser.Text(MasterPcStringKeys.ConnectingHeading, Named(("name", TitleOf(choice.Found))));
        Redraw();

        var outcome = await connector.ConnectAsync(
            choice.Found, Code.Text,
            new Reported(reached => post.Run(() =>
            {
                stage = reached;
                Redraw();
            })),
            cancellation.Token).ConfigureAwait(true);

        // Both results mean this machine joined; PreparingIncomplete joins with its preparing still
        // pending.
        if (outcome.Result is MasterPcConnectResult.Connected or MasterPcConnectResult.PreparingIncomplete)
        {
            joined = choice.Found;
            pending = outcome.Result == MasterPcConnectResult.PreparingIncomplete;

            // The caller learns of the join, true only when not pending, before listening stops
            // and the face changes.
            await connected(choice.Found, !pending).ConfigureAwait(true);

            // This machine is no longer looking for a shop to join.
            await connector.StopListeningAsync().ConfigureAwait(true);
            timer?.Dispose();
            ShowFace(ConnectToMasterPcFace.Connected);
            // Resolve rebuilds the connected and pending lines, which held an empty name until
            // joined was set.
            Resolve();
            return;
        }

        // Back to choosing before the refusal, so the redraw it ends with reconciles the list
        // again.
        ShowFace(ConnectToMasterPcFace.Choose);
        ShowRefusal(outcome.Result);
    }

    /// <summary>
    /// Steps back through the navigator, only while choosing.
    /// </summary>
    public bool GoBack()
    {
        // Refused while joining or joined; otherwise accepted only if the navigator accepts Back.
        return IsChoosing && navigator.Apply(new AccessFlowEvent.Back()).Accepted;
    }

    // ── the sign-in ────────────────────────────────────────────────────────────────────────

    /// <summary>Continues to signing in, once this machine has joined the shop.</summary>
    public void SignIn()
    {
        if (IsConnected) signIn();
    }

    /// <summary>
    /// Stops the clock, cancels what is still running and stops listening, without waiting for it.
    /// </summary>
    public void Dispose()
    {
        // Dispose may be called more than once; only the first call does anything.
        if (disposed) return;
        disposed = true;

        timer?.Dispose();

        // Cancels a running look, join or listen before the source is disposed.
        cancellation.Cancel();
        cancellation.Dispose();

        connector.StopListeningAsync().AsTask();
    }

    // ── the words ─────────────────────────────────────────────────────────────────────────

    protected override void Resolve()
    {
        Heading = localiser.Text(MasterPcStringKeys.Heading);
        Lede = localiser.Text(MasterPcStringKeys.Lede);
        ListLabel = localiser.Text(MasterPcStringKeys.ListLabel);
        CodeName = localiser.Text(MasterPcStringKeys.CodeLabel);

        CodeLabel = localiser.Text(AccessOnboardingStringKeys.RequiredLabel, Named(("label", CodeName)));

        CodeHint = localiser.Text(MasterPcStringKeys.CodeHint);

        CodePlaceholder = localiser.Text(MasterPcStringKeys.CodePlaceholder);

        ConnectLabel = localiser.Text(MasterPcStringKeys.Connect);
        BackLabel = localiser.Text(AccessStringKeys.Back);

        BackKey = localiser.Text(SignInStringKeys.KeyEscape);
        PrimaryKey = localiser.Text(SignInStringKeys.KeyEnter);

        ConnectedHeading = localiser.Text(MasterPcStringKeys.ConnectedHeading);
        SignInLabel = localiser.Text(MasterPcStringKeys.SignIn);

        var name = joined is null ? string.Empty : NameInSentence(joined);
        ConnectedLine = localiser.Text(MasterPcStringKeys.ConnectedLine, Named(("name", name)));
        PendingLine = localiser.Text(MasterPcStringKeys.ConnectedPending, Named(("name", name)));

        Redraw();
    }

    // ------------------------------------------------------------------------
    //  Listening
    // ------------------------------------------------------------------------

    private async Task ListenAsync()
    {
        var verdict = await connector.ListenAsync(cancellation.Token).ConfigureAwait(true);
        // Only a listen that began is read for Master PCs; otherwise the list holds at most the
        // typed one.
        listening = verdict is DiscoveryStartVerdict.Started;

        // A listen that could not begin ends the search at once.
        searched = !listening;
        post.Run(Redraw);
    }

    /// <summary>
    /// Ends the search once the search window has passed, re-reads the finding and re-lays the list while choosing, and raises every word and state the view shows.
    /// </summary>
    private void Redraw()
    {
        // Timer ticks and posted work can still arrive after Dispose; they must not touch the
        // view.
        if (disposed) return;

        // Example: Begin at 0 s, search window 7 s; the first redraw at or after 7 s sets
        // searched, and it never goes back to false.
        if (!searched && time.GetUtcNow() - startedAt >= SearchWindow)
            searched = true;

        if (IsChoosing)
        {
            var heard = listening ? connector.Found() : Array.Empty<MasterPcFound>();

            // A Master PC found at a typed address joins the list unless it was heard already.
            var typed = typedMaster;
            // Matched by device uid, so the same Master PC heard and also typed appears once.
            if (typed is not null && heard.All(found => found.Peer.DeviceUid != typed.Peer.DeviceUid))
                heard = [.. heard, typed];

            Reconcile(heard);
        }

        ListStatus = localiser.Text(searched ? MasterPcStringKeys.NoneFound : MasterPcStringKeys.Searching);
        Stages = StagesNow();

        Notify(nameof(ListStatus));
        Notify(nameof(ShowsListStatus));
        Notify(nameof(NoneFound));
        Notify(nameof(IsSearching));
        Notify(nameof(Stages));
        Notify(nameof(ConnectingHeading));
        Notify(nameof(Heading));
        Notify(nameof(Lede));
        Notify(nameof(ListLabel));
        Notify(nameof(CodeLabel));
        Notify(nameof(CodeName));
        Notify(nameof(CodeHint));
        Notify(nameof(CodePlaceholder));
        Notify(nameof(ConnectLabel));
        Notify(nameof(BackLabel));
        Notify(nameof(ConnectedHeading));
        Notify(nameof(ConnectedLine));
        Notify(nameof(PendingLine));
        Notify(nameof(ShowsPending));
        Notify(nameof(SignInLabel));
    }

    /// <summary>
    /// Makes the visible list the finding's own, keeping the choice when the same shop comes around again — matched by device uid — and choosing the only row when there is just one.
    /// </summary>
    private void Reconcile(IReadOnlyList<MasterPcFound> heard)
    {
        var chosen = selected?.Found.Peer.DeviceUid;
        var rows = heard.Select(found => new MasterPcChoice(found, TitleOf(found), LineOf(found))).ToList();

        // The list is only rebuilt when it actually differs.
        if (rows.Count != Masters.Count || !Masters.Zip(rows).All(pair => pair.First == pair.Second))
        {
            Masters.Clear();
            foreach (var row in rows) Masters.Add(row);
        }

        // Keeps the choice by device uid across rebuilds; if that shop is gone the choice falls to
        // the only row, or to nothing when there are none or several.
        Selected = Masters.FirstOrDefault(row => row.Found.Peer.DeviceUid == chosen) ?? (Masters.Count == 1 ? Masters[0] : null);
    }

    private IReadOnlyList<ChecklistStage> StagesNow()
    {
        // No stage, as after a refusal, shows the first row running. Example: CheckingLicence marks row 0
        // done, row 1 running, row 2 pending.
        var reached = stage switch
        {
            MasterPcConnectStage.CheckingCode => 0,
            MasterPcConnectStage.CheckingLicence => 1,
            MasterPcConnectStage.Preparing => 2,
            _ => 0,
        };

        ChecklistState StateOf(int row) => row < reached ? ChecklistState.Done
            : row == reached ? ChecklistState.Running
            : ChecklistState.Pending;

        return
        [
            new ChecklistStage(localiser.Text(MasterPcStringKeys.StageCode), StateOf(0)),
            new ChecklistStage(localiser.Text(MasterPcStringKeys.StageLicence), StateOf(1)),
            new ChecklistStage(localiser.Text(MasterPcStringKeys.StagePreparing), StateOf(2)),
        ];
    }

    private void ShowRefusal(MasterPcConnectResult result)
    {
        switch (result)
        {
            // The last wrong try reads as "too many wrong tries".
            case MasterPcConnectResult.CodeWrong when wrongTries + 1 >= TriesPerCode:
            case MasterPcConnectResult.TooManyTries:
                wrongTries = 0;
                Code.Clear();
                Code.Refuse(localiser.Text(MasterPcStringKeys.TooManyTries));
                break;

            case MasterPcConnectResult.CodeWrong:
                wrongTries++;
                // Example: the first wrong try leaves 5 - 1 = 4, shown through the plural text.
                var left = TriesPerCode - wrongTries;
                Code.Refuse(localiser.Plural(MasterPcStringKeys.CodeWrong, left, Named(("count", left.ToString(System.Globalization.CultureInfo.CurrentCulture)))));
                break;

            case MasterPcConnectResult.CodeExpired:
            case MasterPcConnectResult.NoCodeShown:
                // An expired code ends its tries; the next code starts a fresh count.
                wrongTries = 0;
                Code.Refuse(localiser.Text(MasterPcStringKeys.Expired));
                break;

            case MasterPcConnectResult.NotValidLicence:
                Code.Refuse(localiser.Text(MasterPcStringKeys.NotValidLicence));
                break;

            case MasterPcConnectResult.AlreadyPaired:
                Code.Refuse(localiser.Text(MasterPcStringKeys.AlreadyPaired));
                break;

            case MasterPcConnectResult.CodeMalformed:
                Code.Refuse(localiser.Text(MasterPcStringKeys.CodeMalformed));
                break;

            case MasterPcConnectResult.CannotPair:
                Code.Refuse(localiser.Text(MasterPcStringKeys.CannotPair));
                break;

            // Any result without its own sentence is shown as none found.
            default:
                Code.Refuse(localiser.Text(MasterPcStringKeys.NoneFound));
                break;
        }

        // Cleared so the next join starts its checklist from the first row.
        stage = null;
        Redraw();
    }

    private void ShowFace(ConnectToMasterPcFace next)
    {
        face = next;
        Notify(nameof(Face));
        Notify(nameof(IsChoosing));
        Notify(nameof(IsConnecting));
        Notify(nameof(IsConnected));
        Notify(nameof(CanLook));
    }

    /// <summary>The found machine's name — or, when it has none, the name for an unnamed till.</summary>
    private string TitleOf(MasterPcFound found)
        => string.IsNullOrEmpty(found.Peer.Name) ? localiser.Text(StringKeys.NetworkUnnamedTill) : found.Peer.Name!;

    /// <summary>The same name, as said inside a sentence.</summary>
    private string NameInSentence(MasterPcFound found)
        => string.IsNullOrEmpty(found.Peer.Name) ? localiser.Text(CoordinatorStringKeys.UnnamedMachine) : found.Peer.Name!;

    /// <summary>The row's second line: the shop the Master PC belongs to, when it has one.</summary>
    private string LineOf(MasterPcFound found)
        => string.IsNullOrEmpty(found.ShopName)
            ? localiser.Text(MasterPcStringKeys.RowLineNoShop)
            : localiser.Text(MasterPcStringKeys.RowLine, Named(("shop", found.ShopName!)));

    /// <summary>
    /// Turns a look that found nothing usable into the text explaining why; a NotAnAddress address is
    /// told apart by its problem.
    /// </summary>
    private static ResourceKey AddressWord(ManualAddressResult result) => result.Verdict switch
    {
        ManualAddressVerdict.NotAnAddress => result.Problem switch
        {
            ManualAddressProblem.Empty => SetupNetworkStringKeys.AddrEmpty,
            ManualAddressProblem.PortNotUsed => SetupNetworkStringKeys.AddrPort,
            ManualAddressProblem.NotAnotherComputer => SetupNetworkStringKeys.AddrSelf,
            _ => SetupNetworkStringKeys.AddrNotAddress,
        },
        ManualAddressVerdict.NameNotFound => SetupNetworkStringKeys.AddrNameNotFound,
        ManualAddressVerdict.AnotherShop => SetupNetworkStringKeys.AddrOtherShop,
        ManualAddressVerdict.NotTheMasterPc => SetupNetworkStringKeys.AddrNotMaster,
        ManualAddressVerdict.CannotListen => SetupNetworkStringKeys.AddrCannotListen,
        _ => SetupNetworkStringKeys.AddrNothing,
    };

    private void SetAddressStatus(string text)
    {
        addressStatus = text;
        Notify(nameof(AddressStatus));
        Notify(nameof(HasAddressStatus));
    }

    /// <summary>
    /// Ordinal keys; the same key given twice makes ToDictionary throw.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> Named(params (string Key, string Value)[] values)
        => values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Adapts the connector's progress reports to a plain callback; it does no thread switching
    /// itself.
    /// </summary>
    private sealed class Reported(Action<MasterPcConnectStage> report) : IProgress<MasterPcConnectStage>
    {
        public void Report(MasterPcConnectStage value) => report(value);
    }
}
