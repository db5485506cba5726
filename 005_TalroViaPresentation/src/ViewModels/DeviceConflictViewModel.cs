using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.DeviceConflict;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What one conflict is: the <see cref="DeviceConflictHost">document</see> the scanner
/// asked about, the <see cref="DeviceCodeVerdict">verdict</see> it certifies, the
/// passport's <see cref="DeviceConflictFacts">facts</see>, and the choice when
/// the cashier takes one. It offers the reader its choices and reports what came of
/// them through the document. It keeps the live task, the version-guard and the
/// resolved words the notice shows; the sentences themselves stay in
/// <see cref="DeviceConflictSentences"/>.
/// </summary>
[EditionFeature(Feature.Pos)]
public sealed partial class DeviceConflictViewModel : LocalisedViewModel,
    IDeviceConflict
{
    /// <summary>The scanned device's passport.</summary>
    public DevicePassportViewModel Passport { get; }

    /// <summary>Whether a conflict is open.</summary>
    public bool IsOpen => isOpen;

    /// <summary>The read of the device's facts that is under way.</summary>
    public Task Loading => loading;

    /// <summary>The headline, naming the scanned code.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The short bold half of the notice.</summary>
    public string NoticeLead { get; private set; } = string.Empty;

    /// <summary>The softer half that gives the reason.</summary>
    public string NoticeRest { get; private set; } = string.Empty;

    /// <summary>The device, by product.</summary>
    public string ProductName { get; private set; } = string.Empty;

    /// <summary>Its condition, in plain words.</summary>
    public string StateText { get; private set; } = string.Empty;

    /// <summary>Which colour the condition is said in.</summary>
    public StatusTone StateTone { get; private set; }

    /// <summary>Whether the scan found the device held here; false when it left (sold) or no conflict is open.</summary>
    public bool IsHeld => verdict is { Kind: DeviceCodeVerdictKind.Held };

    /// <summary>Whether the scan did not find the device held, which decides what the ribbon shows.</summary>
    public bool IsLeft => !IsHeld;

    /// <summary>Takes it out of the sale.</summary>
    public string RemoveText { get; private set; } = string.Empty;

    /// <summary>Opens it on its own screen when held, otherwise receives it again.</summary>
    public string SecondText { get; private set; } = string.Empty;

    /// <summary>The key hint on <see cref="RemoveText"/>.</summary>
    public string RemoveKey { get; private set; } = string.Empty;

    /// <summary>The key hint on <see cref="SecondText"/>.</summary>
    public string SecondKey { get; private set; } = string.Empty;

    /// <summary>The line the keys hang from, telling the cashier what the choice means.</summary>
    public string FooterText { get; private set; } = string.Empty;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly IDeviceConflictSource source;
    private readonly IPermissionSet permissions;
    private readonly Func<string> country;

    /// <summary>
    /// Null whenever no conflict is open; Release clears it, and Begin sets it only for a held or
    /// sold verdict.
    /// </summary>
    private DeviceConflictHost? host;
    private DeviceCodeVerdict? verdict;
    private DeviceConflictFacts? facts;
    private Task loading = Task.CompletedTask;
    /// <summary>
    /// Raised by every Begin and Release, so a read started for an earlier conflict finds its
    /// number stale and drops its result.
    /// </summary>
    private int version;
    private bool isOpen;

    /// <summary>Builds the view-model from whatever lets it speak and go and see.</summary>
    public DeviceConflictViewModel(ILocaliser localiser, IValueFormatter formatter,
        IDeviceConflictSource source, IPermissionSet permissions, Func<string> country)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(country);

        this.localiser = localiser;
        this.formatter = formatter;
        this.source = source;
        this.permissions = permissions;
        this.country = country;

        Passport = new DevicePassportViewModel(localiser, formatter, null) { Compact = true };
        Resolve();
    }

    /// <summary>Opens the conflict for a document whose verdict found the device held or sold; the reader hears of the choice through <see cref="DeviceConflictHost.Chosen"/>.</summary>
    public void Begin(DeviceConflictHost document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only a held or sold verdict that names a device opens the notice; any other verdict
        // leaves the current state untouched.
        if (document.Verdict is not { Device: not null, Kind: DeviceCodeVerdictKind.Held or DeviceCodeVerdictKind.Left })
        {
            return;
        }

        host = document;
        verdict = document.Verdict;
        // Facts from the previous device must not show under the new one while the fresh read is
        // under way.
        facts = null;
        version++;
        // Captured before the read starts, so ReadAsync can tell whether this conflict is still
        // the current one when it finishes.
        var mine = version;
        var device = document.Verdict.Device!;

        // The first show uses the plain device type; ReadAsync shows it again with the type from
        // the facts once they arrive.
        Passport.Show(device, DeviceType.None, country(), permissions.Has(Permissions.ProductViewCost));
        isOpen = true;
        Resolve();
        Notify(string.Empty);
        // Not awaited here; Loading exposes the task, and the notice shows without the fact-based
        // sentences until it completes.
        loading = ReadAsync(device.Uid, mine);
    }

    /// <summary>Closes the conflict by removing the line, what closing the screen means.</summary>
    public bool Dismiss()
    {
        if (!isOpen)
        {
            return false;
        }

        // Fire and forget: the caller learns only that a conflict was open, not when the document
        // has handled the removal.
        _ = ChooseAsync(DeviceConflictChoice.RemoveLine);
        return true;
    }

    /// <summary>Lets the document go and closes the notice.</summary>
    public void Release()
    {
        // Bumping the version here stops a read still under way from filling in a conflict that
        // has been let go.
        version++;
        host = null;
        verdict = null;
        facts = null;
        isOpen = false;
        Passport.Clear();
        Resolve();
        Notify(string.Empty);
    }

    /// <summary>Takes the cashier's choice, closes the conflict and hands the result to the document.</summary>
    public async Task ChooseAsync(DeviceConflictChoice choice)
    {
        // A second choice, or one made after Release, finds the conflict closed and does nothing.
        if (!isOpen || host is not { } document || verdict is not { Device: { } device } live)
        {
            return;
        }

        // A choice that does not fit what the screen showed is dropped rather than forced.
        var fits = choice switch
        {
            DeviceConflictChoice.RemoveLine => true,
            DeviceConflictChoice.OpenDevice => live.Kind is DeviceCodeVerdictKind.Held,
            DeviceConflictChoice.ReceiveAgain => live.Kind is DeviceCodeVerdictKind.Left,
            _ => false,
        };

        if (!fits)
        {
            return;
        }

        var result = new DeviceConflictResult(choice, live.Kind is DeviceCodeVerdictKind.Left
            ? DeviceConflictKind.Sold : DeviceConflictKind.Held, device.Uid, live.Code.Code);
        // Released before the document hears the result, so a handler that begins a new conflict
        // is not undone by this one closing afterwards.
        Release();
        // ConfigureAwait(true) keeps the handler's continuation on the UI context that owns these
        // properties.
        await document.Chosen(result).ConfigureAwait(true);
    }

    /// <summary>Takes it out of the sale.</summary>
    public Task RemoveAsync() => ChooseAsync(DeviceConflictChoice.RemoveLine);

    /// <summary>Opens it on its own screen when the scan found it held, otherwise receives it again.</summary>
    public Task SecondAsync() => ChooseAsync(IsHeld
        ? DeviceConflictChoice.OpenDevice
        : DeviceConflictChoice.ReceiveAgain);

    /// <summary>Re-resolves the words the passport and the notice show.</summary>
    protected override void Resolve()
    {
        RemoveText = localiser.Text(DeviceConflictStringKeys.Remove);
        // The second button's words follow the verdict: open when held, receive again otherwise,
        // including when no conflict is open.
        SecondText = localiser.Text(IsHeld ? DeviceConflictStringKeys.Open : DeviceConflictStringKeys.Again);
        FooterText = localiser.Text(DeviceConflictStringKeys.Footer);
        // The key hints are the numbers 1 and 2, formatted for the current culture.
        RemoveKey = formatter.Count(1);
        SecondKey = formatter.Count(2);
        Passport.Refresh();
        Compose();
    }

    private async Task ReadAsync(Guid serialUid, int mine)
    {
        // Copied into a local so the background lambda captures only the source and not the whole
        // view-model.
        var source = this.source;
        IReadOnlyDictionary<Guid, DeviceConflictFacts> read;
        try
        {
            // The read runs off the UI thread; ConfigureAwait(true) brings the result back to it
            // before the properties are touched.
            read = await Task.Run(() => source.Read([serialUid])).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed read leaves the notice as it was, without the fact-based sentences;
            // cancellation is not caught and reaches the awaiter of Loading.
            return;
        }

        // Dropped when a newer conflict has begun, this one has been released, or the source
        // returned nothing for this device.
        if (mine != version || !isOpen || !read.TryGetValue(serialUid, out var found))
        {
            return;
        }

        facts = found;
        Passport.Show(verdict!.Device!, found.DeviceType, country(), permissions.Has(Permissions.ProductViewCost));
        Compose();
        Notify(string.Empty);
    }

    private void Compose()
    {
        // With no conflict open, every shown word is blanked and the tone falls back to neutral.
        if (verdict is not { Device: { } device } live)
        {
            Title = ProductName = StateText = NoticeLead = NoticeRest = string.Empty;
            StateTone = StatusTone.Neutral;
            return;
        }

        var code = live.Code.Code;
        // A held device that is not in stock, for example in transit, gets the "other" title and
        // lead instead.
        var inStock = device.State is SerialState.InStock;
        ProductName = facts?.ProductName ?? string.Empty;
        (StateText, StateTone) = StateOf(device.State);

        if (live.Kind is DeviceCodeVerdictKind.Held)
        {
            Title = localiser.Text(inStock ? DeviceConflictStringKeys.TitleHeld : DeviceConflictStringKeys.TitleHeldOther,
                Arguments(("code", code)));
            NoticeLead = localiser.Text(inStock ? DeviceConflictStringKeys.HeldLead : DeviceConflictStringKeys.HeldLeadOther);
            NoticeRest = facts is null ? string.Empty : HeldRest(facts);
        }
        else
        {
            Title = localiser.Text(DeviceConflictStringKeys.TitleLeft, Arguments(("code", code)));
            NoticeLead = facts is null ? string.Empty : LeftLead(device.State, facts);
            // Both left-side sentences wait for the facts, so until the read finishes only the
            // title shows.
            NoticeRest = facts is null ? string.Empty : localiser.Text(DeviceConflictStringKeys.LeftRest);
        }
    }

    private string HeldRest(DeviceConflictFacts read) => DeviceConflictSentences.HeldRest(localiser, formatter, read);

    private string LeftLead(SerialState state, DeviceConflictFacts read) =>
        DeviceConflictSentences.LeftLead(localiser, formatter, state, read);

    /// <summary>
    /// Any state not listed, returned to supplier included, falls to the last arm and reads as
    /// returned to supplier.
    /// </summary>
    private (string Text, StatusTone Tone) StateOf(SerialState state) => state switch
    {
        SerialState.InStock => (localiser.Text(SerialPageStringKeys.StateInStock), StatusTone.Positive),
        SerialState.ToCheck => (localiser.Text(SerialPageStringKeys.StateToCheck), StatusTone.Warn),
        SerialState.WithSupplier => (localiser.Text(DeviceConflictStringKeys.StateWithSupplier), StatusTone.Warn),
        SerialState.Sold => (localiser.Text(SerialPageStringKeys.StateSold), StatusTone.Neutral),
        SerialState.WrittenOff => (localiser.Text(SerialPageStringKeys.StateWrittenOff), StatusTone.Danger),
        _ => (localiser.Text(DeviceConflictStringKeys.StateReturnedToSupplier), StatusTone.Neutral),
    };

    private static Dictionary<string, string> Arguments(params (string Name, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
}
