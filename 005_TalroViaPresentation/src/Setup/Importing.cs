namespace TalroVia.Presentation.Setup;

using TalroVia.Application.Interchange;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// The import &amp; export workspace's artefact-file prompts. It asks where to save a produced
/// file and writes it there.
/// </summary>
[EditionFeature(Feature.ImportExport)]
public interface IImportExportFiles
{
    /// <summary>
    /// Asks for a save location and writes the bytes when one is chosen; true when the
    /// artefact was actually written (KL — never downloads a blank file).
    /// </summary>
    /// <param name="format">The picker's file type offer.</param>
    /// <param name="suggestedStem">The suggested file name, without an extension.</param>
    /// <param name="bytes">The artefact to write.</param>
    /// <param name="cancellationToken">A token raising the cancellation.</param>
    Task<bool> SaveAsync(TableExportFormat format, string suggestedStem, byte[] bytes, CancellationToken cancellationToken);

    /// <summary>
    /// Produces an export artefact FIRST and only on success asks where to save it.
    /// If generation fails (or is cancelled) NO save dialogue is raised — a failed export must
    /// not look as if its output was saved. Returns the name offered when a file was written;
    /// null when nothing was written (generation failed, or the user cancelled the save).
    /// </summary>
    /// <param name="format">The picker's file type offer.</param>
    /// <param name="suggestedStem">The suggested file name, without an extension.</param>
    /// <param name="produce">Produces the bytes; throws when the artefact cannot be generated.</param>
    /// <param name="cancellationToken">A token raising the cancellation.</param>
    async Task<string?> SaveProducedAsync(
        TableExportFormat format,
        string suggestedStem,
        Func<CancellationToken, Task<byte[]>> produce,
        CancellationToken cancellationToken)
    {
        // Generation runs before any save prompt, so a throw or cancellation from produce
        // propagates out of here and the dialogue is never raised. A null result is treated the
        // same as nothing produced, even though the delegate's declared type does not allow one.
        // ConfigureAwait(true) keeps the continuation on the captured context, so the file picker
        // that SaveAsync opens is started from the UI thread.
        byte[]? bytes = await produce(cancellationToken).ConfigureAwait(true);
        // Three outcomes are possible here. Null bytes return null without prompting. A save that
        // reports false, because the user cancelled or nothing was written, also returns null.
        // Only a written file returns the suggested stem, passed back unchanged without an
        // extension, so "Products" comes back as "Products" and not "Products.xlsx". The same
        // token goes to both steps, so cancelling after generation also stops the save.
        return bytes is null
            ? null // Nothing was produced — no save dialogue, no success.
            : await SaveAsync(format, suggestedStem, bytes, cancellationToken).ConfigureAwait(true)
                ? suggestedStem
                : null; // The user cancelled the save — nothing was written (KL).
    }
}

/// <summary>
/// What the import &amp; export workspace needs — the permission set, the acting operator,
/// the import and export dispatch tables (the composition cores wired to the registered data
/// handlers), the table export, the import history read, the name resolver behind a
/// file's "entered on" of the fields it fills, the data folder the tutorial sample workbook
/// lives in, the clock, and the guarded hand-off to the existing single-record product
/// importer for its one-record shape.
/// </summary>
[EditionFeature(Feature.ImportExport)]
public sealed record ImportExportServices(
    ILocaliser Localiser,
    IValueFormatter Formatter,
    SetupNavigator Navigator,
    IPermissionSet Permissions,
    Func<UserActor> Actor,
    IReadOnlyDictionary<DataClass, ImportDataOperation> Import,
    IReadOnlyDictionary<DataClass, ExportDataOperation> Export,
    Func<DataClass, TableExportFormat, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>> ExportTable,
    Func<UserActor, IReadOnlyList<InterchangeHistoryEntry>> History,
    Func<Guid, string> NameOf,
    Func<string> Folder,
    Func<DateTimeOffset> Now,
    // The single-product importer may open only for an active, permitted operator — the
    // same seat the product list's own import gate checks.
    Func<bool>? CanOpenProductImport = null,
    Action? OpenProductImport = null)
{
    /// <summary>The shared flow services the staging/export/undo view models are built from.</summary>
    public ImportFlowServices Flow => new(Localiser, Formatter, Permissions, Actor, Import, Export, Folder, Now);
}

/// <summary>
/// What the staging/export/undo view models need — the seam beside <see cref="ImportExportServices"/>
/// without the navigator, history and product-import hand-off.
/// </summary>
[EditionFeature(Feature.ImportExport)]
public sealed record ImportFlowServices(
    ILocaliser Localiser,
    IValueFormatter Formatter,
    IPermissionSet Permissions,
    Func<UserActor> Actor,
    IReadOnlyDictionary<DataClass, ImportDataOperation> Import,
    IReadOnlyDictionary<DataClass, ExportDataOperation> Export,
    Func<string> Folder,
    Func<DateTimeOffset> Now);
