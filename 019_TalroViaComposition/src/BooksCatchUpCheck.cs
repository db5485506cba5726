using System;
using TalroVia.Application.Finance;
using TalroVia.Core.Editions;
using TalroVia.Sync;

namespace TalroVia.Composition;

/// <summary>
/// Catch-up check that runs the <b>same</b> engine the Books window runs, not a second database count, and reports how many
/// findings that run recorded.
/// </summary>
/// <remarks>
/// <b>Registered from the composition root, not declared by <c>AppHost</c>.</b>
/// </remarks>
[EditionFeature(Feature.ReplicationTransport)]
public sealed class BooksCatchUpCheck : ICatchUpCheck
{
    private readonly BooksCheckHost books;

    public BooksCatchUpCheck(BooksCheckHost books)
    {
        ArgumentNullException.ThrowIfNull(books);
        this.books = books;
    }

    /// <summary>Stored key and display name.</summary>
    public string Name => "books";

    /// <summary>
    /// Runs the books check as an after-catch-up run and returns its total findings; a run that produced no result counts as <c>0</c>.
    /// </summary>
    public int Run()
    {
        // The trigger is fixed here, so every catch-up run is recorded as an after-catch-up run by
        // the same engine the Books window uses.
        BooksIntegrityReport? result = books.Run(BooksCheckTrigger.AfterSyncCatchUp);
        // A null run is reported as zero findings, which the caller cannot tell apart from a clean
        // run.
        return result?.TotalFindings ?? 0;
    }
}
