using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;
using TalroVia.Application.Sync;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// One environment check and whether it passed.
/// </summary>
[EditionFeature(Feature.NetworkSync)]
public sealed record NetworkCheckRow(string        Title,
                                     string        Detail,
                                     NetworkCheckResult Result)
{
    /// <summary>
    /// Exactly one of IsPassed, IsFailed and IsUnknown is true for Passed, Failed and Unknown, so a
    /// view can bind each to its own icon or style. A result outside these three leaves all of them
    /// false.
    /// </summary>
    public bool IsPassed  => Result == NetworkCheckResult.Passed;
    public bool IsFailed  => Result == NetworkCheckResult.Failed;
    public bool IsUnknown => Result == NetworkCheckResult.Unknown;
}

/// <summary>
/// One computer's line: its place, a glance at its data, and when it last heard
/// from that computer. No internet address is shown.
/// </summary>
[EditionFeature(Feature.NetworkSync)]
public sealed record NetworkComputerRow(Guid              DeviceUid,
                                        string            Name,
                                        string            Detail,
                                        bool              IsThisComputer,
                                        bool              IsMaster,
                                        string            PresenceText,
                                        StatusTone        PresenceTone,
                                        string            LastExchange,
                                        string            WaitingText,
                                        string            WaitingTold,
                                        long              WaitingCount,
                                        bool              CanRemove,
                                        int               Ordinal = 0,
                                        string            VersionText = "",
                                        string            VersionNote = "",
                                        bool              IsOlder = false)
{
    /// <summary>
    /// Whether a version line was worth showing at all. A computer on the same
    /// version as you reads as two dashes, and two dashes are noise; silence is
    /// the good news. The line only speaks when the versions differ, or when one
    /// of them could not say what it is.
    /// </summary>
    public bool HasVersionNote => VersionNote.Length > 0;

    /// <summary>
    /// WaitingCount alone decides whether pending data shows; WaitingText is not checked, so a zero
    /// count hides it even when text is set. Any negative count is treated the same as zero.
    /// </summary>
    public bool HasWaiting       => WaitingCount > 0;
    /// <summary>
    /// WaitingTold is shown only when it is not empty. Null is not expected here, because Length
    /// would throw on it.
    /// </summary>
    public bool HasWaitingTold   => WaitingTold.Length > 0;
    /// <summary>
    /// This computer's own row never opens. CanOpen depends only on IsThisComputer, so a master or
    /// a removable computer opens the same way as any other.
    /// </summary>
    public bool CanOpen          => !IsThisComputer;
}

/// <summary>
/// One line of the version notice: what the colour stands for, or what the colour
/// means for this computer. The lead is the word that carries the colour, so the
/// reader's eye goes straight to it.
/// </summary>
[EditionFeature(Feature.NetworkSync)]
public sealed record NetworkVersionNoticeRow(string Lead, string Text);

/// <summary>
/// One thing worth a glance from another computer's account. The local wording says
/// which computer holds it and that the account has it.
/// </summary>
[EditionFeature(Feature.NetworkSync)]
public sealed record NetworkAttentionRow(string What,
                                         string Where,
                                         string Options,
                                         SettlementSubject? Kind        = null,
                                         Guid SubjectUid                = default,
                                         Guid? OtherUid                 = null,
                                         string Subject                 = "",
                                         bool   CanSettle               = false,
                                         string ActionLabel             = "");
