namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>Everything the salesperson control on the counter needs: where the people come from, how a
/// uid is named, whether the shop credits salespeople, how to read and set the salesperson on the cart, the
/// localiser and the chooser key's current keystroke.</summary>
[global::TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.SalespersonCommission)]
public sealed record SalespersonCounterServices(
    TalroVia.Application.SalespersonCommission.ISalespeopleSource Source,
    System.Func<System.Guid, System.String> NameOf,
    System.Func<System.Boolean> Credits,
    System.Func<System.Guid> CurrentOnCart,
    System.Action<System.Guid> SetOnCart,
    TalroVia.Presentation.Localisation.ILocaliser Localiser,
    // The chooser key's keystroke as it reads now, asked each time so a later change of shortcuts shows.
    System.Func<System.String> Keystroke)
{
    /// <summary>Where announcements go; may be <see langword="null"/>.</summary>
    public TalroVia.Presentation.Status.INotifier? Notifier { get; init; }
}
