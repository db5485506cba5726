namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The services one product organization review host needs: building a
/// preview of the tidy-up for a set of products, applying it, and telling
/// the user what happened.
/// </summary>
public sealed record ProductTidyServices(
    Func<IReadOnlyList<Guid>, CancellationToken, Task<ProductTidyPreview>> Preview,
    Func<IReadOnlyList<Guid>, CancellationToken, Task<ProductTidyResult>> Apply,
    TalroVia.Presentation.Status.INotifier Notifier);
