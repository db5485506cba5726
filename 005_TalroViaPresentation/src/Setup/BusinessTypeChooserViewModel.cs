/*
 * Offers every business type that is choosable, not the current one and not coming soon, labelled
 * with its localised name. Picking one shows that type's effect text and enables Continue, which
 * hands the chosen type to proceed. Cancel hands control back through the cancel callback.
 */
using System.Windows.Input;

using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>The page that asks what kind of business this is.</summary>
public sealed partial class BusinessTypeChooserViewModel : LocalisedViewModel
{
    private readonly Action<BusinessType> proceed;
    private readonly Action cancel;

    private readonly SetupPartCommand continueCommand;
    private readonly SetupPartCommand cancelCommand;
    public BusinessTypeChooserViewModel(
        ILocaliser localiser, BusinessType current, Action<BusinessType> proceed, Action cancel)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(proceed);
        ArgumentNullException.ThrowIfNull(cancel);
        Localiser = localiser;
        this.proceed = proceed;
        this.cancel = cancel;

        // CanExecute reads CanContinue; the Selected setter calls Raise so the button is
        // re-evaluated.
        continueCommand = new SetupPartCommand(() => Continue(), () => CanContinue);
        cancelCommand = new SetupPartCommand(() => cancel());

        // The labels are resolved once here, and Resolve does not rebuild them.
        Choices = [.. BusinessTypes.Choosable
            .Where(type => type != current && !BusinessTypes.IsComingSoon(type))
            .Select(type => new BusinessTypeChoiceViewModel(type, localiser.Text(ResourceKey.For(BusinessTypes.ResourceKeyOf(type)))))];

        Title = string.Empty;
        Prompt = string.Empty;
        ContinueText = string.Empty;
        CancelText = string.Empty;
        Effect = string.Empty;
        Resolve();
    }

    public ILocaliser Localiser { get; }
    public IReadOnlyList<BusinessTypeChoiceViewModel> Choices { get; }
    public BusinessTypeChoiceViewModel? Selected
    {
        get;
        set
        {
            // The setter runs and notifies even when the same choice is set again.
            field = value;
            // The effect text is looked up on each selection; null clears it, which also hides it
            // through HasEffect.
            Effect = value is null ? string.Empty : Localiser.Text(SettingsStringKeys.BusinessTypeEffect(value.Value.Type));
            Notify(nameof(Selected));
            Notify(nameof(Effect));
            Notify(nameof(HasEffect));
            Notify(nameof(CanContinue));
            continueCommand.Raise();
        }
    }
    /// <summary>Continue needs a chosen type.</summary>
    public bool CanContinue => Selected is not null;

    public string Title { get; private set; }
    public string Prompt { get; private set; }
    public string ContinueText { get; private set; }
    public string CancelText { get; private set; }
    public string Effect { get; private set; }
    public bool HasEffect => Effect.Length > 0;
    public ICommand ContinueCommand => continueCommand;
    public ICommand CancelCommand => cancelCommand;

    public void Continue()
    {
        // Without a selection Continue does nothing.
        if (Selected is { } chosen) proceed(chosen.Type);
    }

    public void Cancel() => cancel();

    /// <summary>
    /// Resolve leaves Effect and the choice labels as they are.
    /// </summary>
    protected override void Resolve()
    {
        Title = Localiser.Text(SetupBusinessStringKeys.ChooserTitle);
        Prompt = Localiser.Text(SetupBusinessStringKeys.ChooserPrompt);
        ContinueText = Localiser.Text(SetupBusinessStringKeys.ChooserContinue);
        CancelText = Localiser.Text(SetupPartsStringKeys.ConsequenceCancel);
    }
}
