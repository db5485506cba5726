using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Request to lift specific library Items into local products.
/// </summary>
/// <param name="Items">The library Items to add. Each carries its <see cref="AddLibraryItem.RootUid"/>
/// and the option rows the user chose.</param>
/// <param name="ClientKey">Idempotency key for the request.</param>
/// <param name="ApprovedBy">Member approving the write.</param>
[EditionFeature(Feature.ApiReach)]
public sealed record AddFromLibraryRequest(
    IReadOnlyList<AddLibraryItem> Items,
    Guid ClientKey,
    Guid? ApprovedBy = null);
