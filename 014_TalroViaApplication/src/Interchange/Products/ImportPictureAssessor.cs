using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Works out, without writing anything, what importing the chosen spreadsheet will do about
/// pictures — before the person has confirmed.
/// </summary>
/// <remarks>
/// Files are only looked at through the probe, never read or copied, and each file is looked at
/// once however many rows name it. A row that asks for the same picture as another is reported as
/// a problem of its own.
/// </remarks>
[EditionFeature(Feature.BackOffice)]
public sealed class ImportPictureAssessor
{
    private readonly IPictureFileProbe probe;
    private readonly string? folder;
    /// <summary>
    /// Paths are compared exactly, case included, so "A.jpg" and "a.jpg" in the same folder are
    /// each probed on their own.
    /// </summary>
    private readonly Dictionary<string, (ImportPictureProblem Problem, long Bytes)> judged =
        new(StringComparer.Ordinal);

    /// <summary>Builds an assessor over the folder the spreadsheet's pictures are relative to.</summary>
    public ImportPictureAssessor(IPictureFileProbe probe, string? folder)
    {
        ArgumentNullException.ThrowIfNull(probe);

        this.probe = probe;
        this.folder = folder;
    }

    /// <summary>
    /// Assesses the spreadsheet the person has chosen, against the permission to add pictures.
    /// </summary>
    public ImportPictureAssessment Assess(
        ImportSelection selection,
        bool mayAttach,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);

        var problems = new List<ImportPictureProblemRow>();
        var files = new List<ImportPictureFile>();
        int namedRows = 0, toAdd = 0, toExisting = 0, keepInvisible = 0;

        foreach (var unit in selection.WriteUnits)
        {
            if (unit.Product.Picture.Length is 0)
            {
                continue;
            }

            namedRows++;
            // Without permission the row is still counted in NamedRows, so IgnoredForPermission
            // can say pictures were asked for, but no file is probed.
            if (!mayAttach)
            {
                continue;
            }

            // Cancellation is checked only before a probe, so rows with no picture or no
            // permission never throw.
            cancellationToken.ThrowIfCancellationRequested();
            var problem = ProblemOf(unit.Product.Picture, out var file);
            if (problem is ImportPictureProblem.None)
            {
                toAdd++;
                files.Add(file);
            }
            else
            {
                problems.Add(new(unit.Line, NameOf(unit.Product), unit.Product.Picture, problem));
            }
        }

        foreach (var target in selection.AlreadyHerePictures)
        {
            namedRows++;
            if (!mayAttach)
            {
                continue;
            }

            if (target.HasPicture)
            {
                // Already has one — which is what the report promises. Not asked about as a
                // problem, not copied again, and not counted as one to give: only a product that
                // will really be given its first picture is counted there.
                keepInvisible++;
                continue;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var problem = ProblemOf(target.TypedPath, out var file);
            if (problem is ImportPictureProblem.None)
            {
                toExisting++;
                files.Add(file);
            }
            else
            {
                problems.Add(new(target.Line, target.ProductName, target.TypedPath, problem));
            }
        }

        foreach (var repeated in selection.RepeatedPictures)
        {
            namedRows++;
            if (!mayAttach)
            {
                continue;
            }

            // A product is given one picture, so a second row asking for the same image has nowhere to put it.
            problems.Add(new(repeated.Line, repeated.ProductName, repeated.TypedPath,
                ImportPictureProblem.AnotherRowHasIt));
        }

        // The three groups are gathered one after another, so the list is sorted by spreadsheet
        // row before it is shown. The sort is not stable, so rows sharing a line may come back in
        // any order.
        problems.Sort((left, right) => left.Line.CompareTo(right.Line));

        return new(
            namedRows,
            toAdd,
            toExisting,
            keepInvisible,
            problems,
            IgnoredForPermission: !mayAttach && namedRows > 0)
        {
            Files = files,
        };
    }

    /// <summary>
    /// Turns the same selection into per-row targets the importer paints pictures onto once the
    /// server knows which products are which.
    /// </summary>
    /// <param name="written">Product uid per line number, for the rows that were written.</param>
    /// <param name="folder">The pictures folder, or nothing when the spreadsheet did not need one.</param>
    public static IReadOnlyList<ImportPictureItem> BuildItems(
        ImportSelection selection,
        IReadOnlyDictionary<int, Guid> written,
        string? folder)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(written);

        var items = new List<ImportPictureItem>();

        foreach (var unit in selection.WriteUnits)
        {
            // A row missing from written is skipped here, so no item exists for it and it cannot
            // be reported later.
            if (unit.Product.Picture.Length is 0 || !written.TryGetValue(unit.Line, out var uid))
            {
                // A row the database did not write has no product to give the picture to, so no
                // file is read on its behalf at all.
                continue;
            }

            items.Add(ItemOf(unit.Line, uid, NameOf(unit.Product), unit.Product.Picture, folder,
                toExisting: false));
        }

        foreach (var target in selection.AlreadyHerePictures)
        {
            if (target.HasPicture)
            {
                // Already has one — skipped before anything is read or copied.
                continue;
            }

            // Unlike new rows, these are not checked against written, because the product uid is
            // already known.
            items.Add(ItemOf(target.Line, target.ProductUid, target.ProductName, target.TypedPath,
                folder, toExisting: true));
        }

        foreach (var repeated in selection.RepeatedPictures)
        {
            // No path is resolved for a repeated row; it goes in already carrying its problem and
            // marked for an existing product.
            items.Add(new(repeated.Line, repeated.ProductUid, repeated.ProductName, repeated.TypedPath,
                null, ImportPictureProblem.AnotherRowHasIt, true));
        }

        return items;
    }

    private static ImportPictureItem ItemOf(
        int line,
        Guid uid,
        string name,
        string typed,
        string? folder,
        bool toExisting)
    {
        var reference = ImportPictureRules.Resolve(typed, folder);

        return new(line, uid, name, reference.Typed, reference.FullPath, reference.Problem, toExisting);
    }

    private static string NameOf(ProductImportRow row)
    {
        // Falls back to the SKU so a row with an empty name can still be found in the report.
        return row.Name.Length > 0 ? row.Name : row.Sku;
    }

    private ImportPictureProblem ProblemOf(string typed, out ImportPictureFile file)
    {
        // Callers must only use file when None comes back; otherwise it stays default.
        file = default;

        var reference = ImportPictureRules.Resolve(typed, folder);
        if (reference.Problem is not ImportPictureProblem.None || reference.FullPath is null)
        {
            // A path that resolved without a problem but also without a full path is still
            // reported, as NotInFolder, so a row never passes with no file behind it.
            return reference.Problem is ImportPictureProblem.None
                ? ImportPictureProblem.NotInFolder
                : reference.Problem;
        }

        // The same file is very often the picture of several products, so it is looked at once.
        if (!judged.TryGetValue(reference.FullPath, out var facts))
        {
            var probed = probe.Probe(reference.FullPath);
            facts = (ImportPictureRules.Judge(reference.FullPath, probed), probed.Length);
            judged[reference.FullPath] = facts;
        }

        file = new(reference.FullPath, facts.Bytes);
        return facts.Problem;
    }
}
