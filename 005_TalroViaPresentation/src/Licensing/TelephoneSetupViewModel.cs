/*
 * Runs the telephone trial setup screen. BeginAsync asks TelephoneSetup for an offer, stores its
 * availability and shows any challenge in Entry. ActivateAsync commits the typed response, passes
 * it to setup.Answer, and hands any accepted trial to FinishAsync. While FinishAsync waits on the
 * completion service, the finishing flag blocks CanActivate and Back. Afterwards the screen is
 * marked as already registered, and Completed is raised only if registration succeeded. Resolve
 * derives the localised texts and the status line from availability and finishing, and each state
 * change is followed by Refresh.
 */
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Support;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The telephone setup screen. The merchant messages the company number
/// and receives a challenge, then keys the answer back; once the answer is
/// accepted, the trial is registered.
/// </summary>
[EditionFeature(Feature.TelephoneTrial)]
public sealed class TelephoneSetupViewModel : LocalisedViewModel
{
  private readonly ILocaliser localiser;
  private readonly TelephoneSetup setup;
  private readonly ITelephoneSetupCompletion completion;
  private readonly IExternalLauncher launcher;
  private readonly IClipboardWriter clipboard;
  private readonly Action<string> announce;
  private readonly Action back;

  /// <summary>
  /// Holds the enum default until BeginAsync stores the offer's availability, and is set to
  /// WindowClosed when setup reports the window closed.
  /// </summary>
  private TelephoneSetupAvailability availability;
  /// <summary>
  /// True only while completion.FinishAsync is awaited; it disables CanActivate and Back and
  /// selects the finishing status text.
  /// </summary>
  private bool finishing;

  public TelephoneSetupViewModel(
    ILocaliser localiser,
    TelephoneSetup setup,
    ITelephoneSetupCompletion completion,
    IExternalLauncher launcher,
    IClipboardWriter clipboard,
    Action<string> announce,
    Action back)
  {
    this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
    this.setup = setup ?? throw new ArgumentNullException(nameof(setup));
    this.completion = completion ?? throw new ArgumentNullException(nameof(completion));
    this.launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
    this.clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
    this.announce = announce ?? throw new ArgumentNullException(nameof(announce));
    this.back = back ?? throw new ArgumentNullException(nameof(back));

    Entry = new TelephoneCodeEntry(localiser, TelephoneStringKeys.SubmitSetup);
    Number = TelmeZoSupport.Grouped(TelmeZoSupport.WhatsAppE164);
    // Sets the non-nullable texts before Resolve fills them; Number already holds its grouped
    // value.
    Heading = Line = WhatsAppLabel = CopyLabel = Status = string.Empty;

    // Resolve is called directly so the texts are filled before BeginAsync runs.
    Resolve();
  }

  /// <summary>
  /// Raised once the trial has been registered.
  /// </summary>
  public event EventHandler? Completed;

  public TelephoneCodeEntry Entry { get; }

  public string Heading { get; private set; }

  public string Line { get; private set; }

  public string Number { get; }

  public string WhatsAppLabel { get; private set; }

  public string CopyLabel { get; private set; }

  public string Status { get; private set; }

  public bool HasStatus => Status.Length > 0;

  /// <summary>
  /// Whether the screen can go on: a challenge is shown and awaits its
  /// answer, or the trial is registered.
  /// </summary>
  public bool CanActivate => !finishing && ((availability == TelephoneSetupAvailability.Offered && Entry.HasChallenge)
                                            || availability == TelephoneSetupAvailability.AlreadyRegistered);

  public bool IsFinishing => finishing;

  public async Task BeginAsync()
  {
    TelephoneSetupOffer offer = setup.Begin();
    availability = offer.Availability;

    // A challenge is shown only when the offer is Offered and carries one; any other availability
    // leaves Entry unchanged.
    if (offer is { Availability: TelephoneSetupAvailability.Offered, Challenge: { } challenge })
      Entry.Show(challenge);

    Refresh();

    // An already registered setup skips the challenge and goes straight to finishing with the
    // returned trial.
    if (offer is { Availability: TelephoneSetupAvailability.AlreadyRegistered, Trial: { } trial })
      await FinishAsync(trial).ConfigureAwait(true);
  }

  public async Task ActivateAsync()
  {
    if (!CanActivate)
      return;

    // In the registered state, activating re-runs BeginAsync, which asks setup again and retries
    // FinishAsync if a trial comes back.
    if (availability == TelephoneSetupAvailability.AlreadyRegistered)
    {
      await BeginAsync().ConfigureAwait(true);

      return;
    }

    // The response is committed before its Text is read and sent to setup.
    Entry.Response.Commit();

    TelephoneSetupResult result = setup.Answer(Entry.Response.Text);

    // A closed window ends the attempt without applying the answer; CanActivate then stays false
    // because availability is no longer Offered.
    if (result.WindowClosed)
    {
      availability = TelephoneSetupAvailability.WindowClosed;
      Refresh();

      return;
    }

    // Finishing needs both an answer that Entry accepts and a trial from setup; otherwise the
    // refresh below shows the outcome held in Entry.
    if (Entry.Apply(result.Answer) && result.Trial is { } trial)
      await FinishAsync(trial).ConfigureAwait(true);

    Refresh();
  }

  /// <summary>
  /// The prefilled message embeds the current challenge, grouped and isolated, and is sent to the
  /// raw WhatsAppE164 number rather than the grouped Number.
  /// </summary>
  public Task<bool> OpenWhatsAppAsync() => SignUpSupport.OpenChatAsync(launcher,
    TelmeZoSupport.WhatsAppE164,
    localiser.Text(TelephoneStringKeys.SetupMessage, new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["code"] = DocumentNumberText.Isolate(ValueFormat.GroupedCode(Entry.Challenge))
    }));

  public async Task CopyNumberAsync()
  {
    if (await clipboard.WriteAsync(Number).ConfigureAwait(true))
      announce(localiser.Text(AccessStringKeys.NumberCopied));
  }

  public async Task CopyCodeAsync()
  {
    // Nothing is copied without a challenge, and the announcement follows only a successful write.
    if (Entry.HasChallenge && await clipboard.WriteAsync(ValueFormat.GroupedCode(Entry.Challenge)).ConfigureAwait(true))
      announce(localiser.Text(TelephoneStringKeys.CodeCopied));
  }

  public void Back()
  {
    if (!finishing)
      back();
  }

  protected override void Resolve()
  {
    Heading = localiser.Text(TelephoneStringKeys.SetupHeading);
    Line = localiser.Text(TelephoneStringKeys.SetupLine, new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["number"] = DocumentNumberText.Isolate(Number)
    });

    WhatsAppLabel = localiser.Text(AccessStringKeys.MessageOnWhatsApp);
    CopyLabel = localiser.Text(AccessStringKeys.CopyNumber);

    // Finishing overrides every availability; Offered, AlreadyRegistered and any other value fall
    // to an empty status, making HasStatus false.
    Status = finishing
      ? localiser.Text(TelephoneStringKeys.SetupFinishing)
      : availability switch
      {
        TelephoneSetupAvailability.WindowClosed => localiser.Text(TelephoneStringKeys.SetupClosed),
        TelephoneSetupAvailability.NoDevice
        or TelephoneSetupAvailability.AlreadyStarted => localiser.Text(TelephoneStringKeys.SetupUnavailable),
        _ => string.Empty
      };

    Entry.Refresh();
  }

  /// <summary>
  /// The finally clears finishing even if completion throws, so the screen is not left locked;
  /// availability changes only after a normal return.
  /// </summary>
  private async Task FinishAsync(TelephoneGrant trial)
  {
    finishing = true;
    Refresh();

    bool registered;

    try
    {
      registered = await completion.FinishAsync(trial).ConfigureAwait(true);
    }
    finally
    {
      finishing = false;
    }

    // Set whether or not registration succeeded, so a later ActivateAsync re-runs BeginAsync
    // instead of answering again.
    availability = TelephoneSetupAvailability.AlreadyRegistered;

    Refresh();

    if (registered)
      Completed?.Invoke(this, EventArgs.Empty);
  }
}
