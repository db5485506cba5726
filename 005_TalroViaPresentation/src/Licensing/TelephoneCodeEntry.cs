using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// The response half of a telephone activation: the challenge code to read out, and the
/// place to key the response back in.
/// </summary>
[EditionFeature(Feature.LicenceSettings)]
public sealed class TelephoneCodeEntry : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly ResourceKey submit;

    private TelephoneAnswer? last;

    public TelephoneCodeEntry(ILocaliser localiser, ResourceKey? submit = null)
    {
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        // When no key is given, the submit button uses the standard Submit wording.
        this.submit = submit ?? TelephoneStringKeys.Submit;

        // The response is not reset when the field loses focus, so a half-keyed code survives a
        // click on "copy code".
        Response = new InputField(new ActivationCodeRule(), localiser);
        Challenge = ResponseLabel = ResponsePlaceholder = SubmitLabel = BackLabel = CopyCodeLabel = string.Empty;

        Resolve();
    }

    public string Challenge { get; private set; }

    /// <summary><see langword="true"/> while there is a challenge to show and copy.</summary>
    public bool HasChallenge => Challenge.Length > 0;

    public InputField Response { get; }
    public string ResponseLabel { get; private set; }
    public string ResponsePlaceholder { get; private set; }

    public string SubmitLabel { get; private set; }
    public string BackLabel { get; private set; }
    public string CopyCodeLabel { get; private set; }

    /// <summary>
    /// A fresh challenge arrived — it replaces the one shown, the response keyed against the
    /// old one is cleared, and the last answer is forgotten.
    /// </summary>
    public void Show(TelephoneChallengeRecord challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);

        Challenge = challenge.Challenge;
        // The last answer belongs to the old challenge, so it is dropped before the response is
        // cleared.
        last = null;
        Response.Clear();

        Notify(nameof(Challenge));
        Notify(nameof(HasChallenge));
    }

    /// <summary><see langword="true"/> when the answer activated the licence; the caller
    /// advances the flow then.</summary>
    public bool Apply(TelephoneAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // A fresh challenge replaces the shown code and clears the response first; last is set
        // after that, so the "burned" message follows and is not wiped by Show.
        if (answer.Kind == TelephoneAnswerKind.Burned)
        {
            Show(answer.Challenge);
        }

        last = answer;
        ShowMessage();

        return answer.Kind == TelephoneAnswerKind.Accepted;
    }

    /// <summary>A reason the caller hears from outside — unreachable, a fault, time past.</summary>
    public void Refuse(string message) => Response.Refuse(message);

    protected override void Resolve()
    {
        ResponseLabel = localiser.Text(TelephoneStringKeys.ResponseLabel);
        ResponsePlaceholder = localiser.Text(TelephoneStringKeys.ResponsePlaceholder);
        SubmitLabel = localiser.Text(submit);
        BackLabel = localiser.Text(TelephoneStringKeys.Back);
        CopyCodeLabel = localiser.Text(TelephoneStringKeys.CopyCode);

        // The message is rebuilt here so a refusal takes the new language after a language change.
        ShowMessage();
    }

    private void ShowMessage()
    {
        string? message = last?.Kind switch
        {
            TelephoneAnswerKind.WrongGroup => localiser.Text(TelephoneStringKeys.CheckGroup(last.Group)),
            TelephoneAnswerKind.Wrong => localiser.Text(TelephoneStringKeys.Wrong),
            TelephoneAnswerKind.Incomplete => localiser.Text(TelephoneStringKeys.Incomplete),
            TelephoneAnswerKind.Burned => localiser.Text(TelephoneStringKeys.Burned),
            _ => null,
        };

        // A refusal message wins; otherwise only Accepted clears the message, and with no answer
        // the field is left as it is.
        if (message is not null)
        {
            Response.Refuse(message);
            return;
        }

        if (last?.Kind == TelephoneAnswerKind.Accepted)
        {
            Response.ClearMessage();
        }
    }
}
