using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of the device activity page: when it happened, its tone, a title that may
/// link a customer by name, an optional detail line and an amount.
/// </summary>
[EditionFeature(Feature.Integrations)]
public sealed record DeviceEventRowViewModel(string When, StatusTone Tone, string Title, string Detail,
    string Amount, string TitleBefore = "", string PartyName = "", string TitleAfter = "",
    System.Guid? CustomerUid = null, string Contact = "")
{
    public bool HasDetail => Detail.Length > 0;
    /// <summary>
    /// A party link needs both a customer id and a non-empty name; a name without an id, or an id
    /// with an empty name, falls back to the plain title.
    /// </summary>
    public bool HasPartyLink => CustomerUid != null && PartyName.Length > 0;
    /// <summary>
    /// Always the inverse of HasPartyLink, so exactly one title form shows.
    /// </summary>
    public bool IsPlainTitle => !HasPartyLink;
    /// <summary>Whether the row carries a contact to show.</summary>
    public bool HasContact => Contact.Length > 0;
}

/// <summary>
/// One round of the device activity page: a numbered title, an optional emphasised
/// summary and the event rows that belong to it.
/// </summary>
[EditionFeature(Feature.Integrations)]
public sealed record DeviceRoundViewModel(int Index, string Title,
    IReadOnlyList< TalroVia.Presentation.Views.EmphasisPart> Summary,
    IReadOnlyList<DeviceEventRowViewModel> Events)
{
    /// <summary>
    /// An empty summary list hides the summary.
    /// </summary>
    public bool HasSummary => Summary.Count > 0;
}
