/*
 * Holds the fixed keys, all under the "training." prefix, that the training-mode sign-in surface
 * looks up. Each field is a static readonly ResourceKey, built once by ResourceKey.For when the
 * class is first initialized. The string passed in, not the field name, is what every locale's
 * table has to carry.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the training-mode sign-in surface reads from the translation channel.
/// </summary>
public static class TrainingStringKeys
{
    /// <summary>
    /// Band and ReceiptBand are separate keys, so the surface band and the receipt band can be
    /// worded apart. Each one needs its own translation.
    /// </summary>
    public static readonly ResourceKey Band = ResourceKey.For("training.band");
    public static readonly ResourceKey Title = ResourceKey.For("training.title");
    public static readonly ResourceKey Intro = ResourceKey.For("training.intro");
    public static readonly ResourceKey ReceiptBand = ResourceKey.For("training.receipt-band");
    /// <summary>
    /// Live and training each have their own key. A locale that translates only one of them still
    /// has an untranslated entry.
    /// </summary>
    public static readonly ResourceKey StateLive = ResourceKey.For("training.state.live");
    public static readonly ResourceKey StateTraining = ResourceKey.For("training.state.training");
    public static readonly ResourceKey StartFresh = ResourceKey.For("training.start-fresh");
    public static readonly ResourceKey Resume = ResourceKey.For("training.resume");
    public static readonly ResourceKey Leave = ResourceKey.For("training.leave");
    public static readonly ResourceKey Clear = ResourceKey.For("training.clear");
    public static readonly ResourceKey CopyAge = ResourceKey.For("training.copy-age");
    public static readonly ResourceKey CopyNone = ResourceKey.For("training.copy-none");
    public static readonly ResourceKey RestartRequired = ResourceKey.For("training.restart-required");
    public static readonly ResourceKey EnterFailed = ResourceKey.For("training.enter-failed");
    /// <summary>
    /// The two resume refusals are kept as distinct keys so that each way resuming can be refused
    /// is worded on its own. Merging them would give both cases the same message.
    /// </summary>
    public static readonly ResourceKey ResumeRefusedPepper = ResourceKey.For("training.resume-refused-pepper");
    public static readonly ResourceKey ResumeRefusedUnreadable = ResourceKey.For("training.resume-refused-unreadable");
    public static readonly ResourceKey Cleared = ResourceKey.For("training.cleared");
    public static readonly ResourceKey ClearFailed = ResourceKey.For("training.clear-failed");
    /// <summary>
    /// This is a refusal separate from ClearFailed, so a clear that is turned down and a clear that
    /// fails do not share one message.
    /// </summary>
    public static readonly ResourceKey ClearRefusedInTraining = ResourceKey.For("training.clear-refused-in-training");
    public static readonly ResourceKey RefreshWarning = ResourceKey.For("training.refresh-warning");
    public static readonly ResourceKey NumbersBeforeThisBuild = ResourceKey.For("training.numbers-before-this-build");
    public static readonly ResourceKey Refused = ResourceKey.For("training.refused");
}
