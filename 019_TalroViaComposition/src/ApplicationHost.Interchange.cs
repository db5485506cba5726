/*
 * Runs the three bulk-create steps: checking a request, suggesting entries from the library, and
 * committing the products. Each step invokes its use case as the current user, taken from
 * Permissions.BeginActionAs. It then wraps the outcome's verdict and result in the call record the
 * presentation layer expects.
 */
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Security;
using TalroVia.Presentation.Features.Interchange.BulkCreate;

namespace TalroVia.Composition;

/// <summary>
/// Bulk-create use cases.
/// </summary>
public sealed partial class ApplicationHost
{
    private async Task<BulkCreateCheckCall> CheckBulkCreateAsync(
        BulkCreateCheckRequest request,
        CancellationToken token)
    {
        // The verdict is passed on unchanged beside the result, so the caller has to look at the
        // verdict before it relies on the result.
        var outcome = await CheckBulkCreate
            .InvokeAsync(Permissions.BeginActionAs(), request, token);

        return new BulkCreateCheckCall(outcome.Verdict, outcome.Result);
    }

    private async Task<BulkCreateSuggestCall> SuggestBulkCreateAsync(
        BulkCreateSuggestRequest request,
        CancellationToken token)
    {
        var outcome = await SuggestBulkCreateFromLibrary
            .InvokeAsync(Permissions.BeginActionAs(), request, token);

        return new BulkCreateSuggestCall(outcome.Verdict, outcome.Result);
    }

    private async Task<BulkCreateRunCall> CommitBulkCreateAsync(
        BulkCreateRequest request,
        CancellationToken token)
    {
        // Commit has the same shape as check and suggest; only the use case and the record type
        // change.
        var outcome = await CreateProductsInBulk
            .InvokeAsync(Permissions.BeginActionAs(), request, token);

        return new BulkCreateRunCall(outcome.Verdict, outcome.Result);
    }
}
