namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

/// <summary>
/// The Settings → Pending work surface. A localised view of the Core's
/// pending-work read model: the outgoing-sale queue, the mirrored licence log, and
/// an inbound peer owed an action (a transfer or a dispute). It reads counts and
/// timestamps, never raw message bodies.
/// </summary>
[EditionFeature(Feature.LicensingAndUpdates)]
public sealed class PendingWorkViewModel : LocalisedViewModel
{
    private readonly IPendingWorkQuery query;

    /// <summary>The surface heading, already localised.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The explanatory paragraph, already localised.</summary>
    public string Intro { get; private set; } = string.Empty;

    /// <summary>The calm message shown when everything has been handled.</summary>
    public string EmptyMessage { get; private set; } = string.Empty;

    /// <summary>Creates the view model the given localiser and read model drive.</summary>
    /// <param name="localiser">Resolves the display text; never null.</param>
    /// <param name="query">Reads the pending-work rows; never null.</param>
    public PendingWorkViewModel(ILocaliser localiser, IPendingWorkQuery query)
    {
        // Both checks run before any field is set, so a null argument leaves no half-built
        // instance.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(query);
        this.Localiser = localiser;
        this.query = query;
        this.Rows = new ObservableCollection<PendingWorkRowViewModel>();
        // The text and rows are filled here so the surface shows content before any language
        // change triggers a later Resolve.
        this.Resolve();
    }

    /// <summary>The localiser that provides the text above; exposed for formatting.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The backlog, one rendered row per category; empty when none is waiting.</summary>
    public ObservableCollection<PendingWorkRowViewModel> Rows { get; }

    /// <summary>True while any category has waiting work.</summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>True when nothing is waiting; pairs with <see cref="EmptyMessage"/>.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <inheritdoc/>
    protected override void Resolve()
    {
        this.Title = this.Localiser.Text(SettingsStringKeys.PendingTitle);
        this.Intro = this.Localiser.Text(SettingsStringKeys.PendingIntro);
        this.EmptyMessage = this.Localiser.Text(SettingsStringKeys.PendingNone);

        // Resolve runs again when the language changes, so the rows are cleared and rebuilt from a
        // fresh read rather than appended to.
        this.Rows.Clear();
        foreach (PendingWorkLine line in this.query.Read().Lines)
        {
            this.Rows.Add(new PendingWorkRowViewModel(
                Kind: this.Localiser.Text(ResourceKey.For(line.LabelKey)),
                Detail: this.Localiser.Text(
                    SettingsStringKeys.PendingDetail,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = line.Count.ToString(CultureInfo.CurrentCulture),
                        ["when"] = Rendered(line.OldestOccurredAtUtc),
                    }),
                Reason: this.Localiser.Text(ReasonKeyFor(line))));
        }
    }

    private static ResourceKey ReasonKeyFor(PendingWorkLine line)
    {
        // A LAN peer with nothing waiting yet is the steady state of a till that shares
        // with another, so its reason names that; a line that was set aside still names that.
        if (line.LabelKey == "settings.pending.kind.lan_upstream"
            && line.Reason != PendingWorkReason.SetAside)
        {
            return SettingsStringKeys.PendingReasonWaitingPeer;
        }
        return KeyFor(line.Reason);
    }

    /// <summary>
    /// Any reason other than NoAttempt and EarliestRetryUtc, including values added later, falls
    /// through to the set-aside wording.
    /// </summary>
    private static ResourceKey KeyFor(PendingWorkReason reason) => reason switch
    {
        PendingWorkReason.NotYetAttempted => SettingsStringKeys.PendingReasonNotAttempted,
        PendingWorkReason.Retrying => SettingsStringKeys.PendingReasonRetrying,
        _ => SettingsStringKeys.PendingReasonSetAside,
    };

    private static string Rendered(long epochMicroseconds)
    {
        // The read model stores microseconds since the Unix epoch; dividing by 1000 drops
        // sub-millisecond precision, which the "g" format never shows. Example:
        // 1,700,000,000,123,456 µs becomes 1,700,000,000,123 ms.
        DateTimeOffset instant = DateTimeOffset.FromUnixTimeMilliseconds(epochMicroseconds / 1000);
        // The "g" pattern and the local time zone both follow the current culture and machine, so
        // the same instant renders differently per till.
        return instant.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
    }
}

/// <summary>
/// One rendered pending-work row: the category, its count and age, and the reason
/// it is waiting.
/// </summary>
/// <param name="Kind">The localised category name.</param>
/// <param name="Detail">The localised count-and-age line.</param>
/// <param name="Reason">The localised "why this is waiting" message.</param>
[EditionFeature(Feature.LicensingAndUpdates)]
public sealed record PendingWorkRowViewModel(string Kind, string Detail, string Reason);
