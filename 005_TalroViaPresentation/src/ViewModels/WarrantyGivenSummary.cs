/*
 * Builds a read-only, three-row table of the warranty covers a taken-in device carries: new
 * sealed, new open box and used. Show reads the localised headers, asks DeviceWarranty which
 * covers each condition gets at sale and which were asked at intake, then raises one change
 * notification for the whole object. Clear empties only the rows and leaves the headers as they
 * were. Resolve does nothing, so the texts are only refreshed by calling Show again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Inventory;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The read-only summary of covers granted to taken-in devices.</summary>
/// <remarks>
/// What the device has now, by device condition
/// (<see cref="DeviceWarranty.GivenAtSaleTo"/>), plus what was asked at intake.
/// </remarks>
public sealed class WarrantyGivenSummary : LocalisedViewModel
{
    private string title = string.Empty;
    private string columnDevice = string.Empty;
    private string columnGets = string.Empty;
    private string columnAsked = string.Empty;
    private string footnote = string.Empty;
    /// <summary>
    /// Starts as an empty array, so Rows is never null.
    /// </summary>
    private IReadOnlyList<WarrantyGivenRow> rows = Array.Empty<WarrantyGivenRow>();

    /// <summary>Displays the summary's title.</summary>
    public string Title => title;

    /// <summary>Displays the Device column header.</summary>
    public string ColumnDevice => columnDevice;

    /// <summary>Displays the Gets column header.</summary>
    public string ColumnGets => columnGets;

    /// <summary>Displays the At intake column header.</summary>
    public string ColumnAsked => columnAsked;

    /// <summary>Displays the note under the table.</summary>
    public string Footnote => footnote;

    /// <summary>Displays the fixed group rows: new, open box, used.</summary>
    public IReadOnlyList<WarrantyGivenRow> Rows => rows;

    /// <summary>Empties the rows.</summary>
    internal void Clear()
    {
        // A notification is raised only when there were rows to remove.
        if (rows.Count > 0)
        {
            rows = Array.Empty<WarrantyGivenRow>();
            Notify(nameof(Rows));
        }
    }

    /// <summary>Fills the headers and rows from the given covers.</summary>
    internal void Show(
        ILocaliser localiser,
        IReadOnlyList<WarrantyCover> covers)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(covers);
        title = localiser.Text(WarrantyStringKeys.SummaryTitle);
        columnDevice = localiser.Text(WarrantyStringKeys.SummaryColumnDevice);
        columnGets = localiser.Text(WarrantyStringKeys.SummaryColumnGets);
        columnAsked = localiser.Text(WarrantyStringKeys.SummaryColumnAsked);
        footnote = localiser.Text(WarrantyStringKeys.SummaryFootnote);
        ShowDeviceRows(localiser, covers);

        // One whole-object notification after all fields and rows are set.
        Notify(string.Empty);
    }

    private void ShowDeviceRows(ILocaliser localiser, IReadOnlyList<WarrantyCover> covers)
    {
        // Two placeholders are used: none for a condition that gets no cover, and nothing for an
        // intake column with nothing asked.
        string none = localiser.Text(WarrantyStringKeys.SummaryNoWarranty);
        string nothing = localiser.Text(WarrantyStringKeys.SummaryNothing);

        // serialTracked is true in every query here, so the summary shows covers as given on a
        // serial-tracked device.
        IReadOnlyList<WarrantyCover> givenToNew = DeviceWarranty.GivenAtSaleTo(
            covers,
            serialTracked: true,
            condition: DeviceCondition.NewSealed);
        // Each cover given to a sealed new device is worded by Words and joined with "; ".
        string newDeviceText = givenToNew.Count == 0
            ? none
            : string.Join("; ", givenToNew.Select(cover => { return Words(localiser, cover); }));

        // Covers asked at intake are listed by their localised names.
        DeviceWarrantyAsk asked = DeviceWarranty.AskedAtIntake(covers, serialTracked: true);
        string[] askedNames = asked.Asked.Select(cover => { return WarrantyCoverNames.Of(localiser, cover.Name); })
            .ToArray();
        // With no covers asked this is nothing; otherwise each name is wrapped in SummaryEndsOn,
        // and the results are joined with "; " into SummaryAskedTail.
        string askedMark = askedNames.Length == 0
            ? nothing
            : localiser.Text(
                WarrantyStringKeys.SummaryAskedTail,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["covers"] = string.Join("; ", askedNames.Select(name =>
                    {
                        return localiser.Text(
                            WarrantyStringKeys.SummaryEndsOn,
                            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name });
                    })),
                });

        // With nothing asked, this lists the given covers or none. Otherwise it chooses between
        // two texts: with one asked name and no given covers it uses SummaryOnlyStillHas, and with
        // two given covers it uses SummaryAlsoStillHas with them joined by "; ".
        string RestText(
            IReadOnlyList<WarrantyCover> given)
        {
            if (askedNames.Length == 0)
            {
                return given.Count == 0
                    ? none
                    : string.Join("; ", given.Select(cover => { return Words(localiser, cover); }));
            }

            Dictionary<string, string> more = new(StringComparer.Ordinal)
            {
                ["names"] = string.Join(", ", askedNames),
                ["covers"] = string.Join("; ", given.Select(cover => { return Words(localiser, cover); })),
            };
            return localiser.Text(
                given.Count == 0
                    ? WarrantyStringKeys.SummaryOnlyStillHas
                    : WarrantyStringKeys.SummaryAlsoStillHas,
                more);
        }

        // The rows are replaced as a whole in fixed order; the new-device row always shows nothing
        // for intake, and the other two share askedMark.
        rows =
        [
            new WarrantyGivenRow(
                localiser.Text(WarrantyStringKeys.SummaryNewDevice),
                newDeviceText,
                nothing),
            new WarrantyGivenRow(
                localiser.Text(WarrantyStringKeys.SummaryOpenDevice),
                RestText(DeviceWarranty.GivenAtSaleTo(covers, serialTracked: true, condition: DeviceCondition.NewOpenBox)),
                askedMark),
            new WarrantyGivenRow(
                localiser.Text(WarrantyStringKeys.SummaryUsedDevice),
                RestText(DeviceWarranty.GivenAtSaleTo(covers, serialTracked: true, condition: DeviceCondition.Used)),
                askedMark),
        ];
    }

    private static string Words(ILocaliser localiser, WarrantyCover cover)
    {
        // The name is trimmed, and any start rule other than FromSale reads as starting from a
        // date.
        Dictionary<string, string> fills = new(StringComparer.Ordinal)
        {
            ["name"] = cover.Name.Trim(),
            ["start"] = localiser.Text(
                cover.StartRule == WarrantyStartRule.FromSale
                    ? WarrantyStringKeys.SummaryStartsAtSale
                    : WarrantyStringKeys.SummaryStartsFromDate),
        };

        // Any unit other than Day or Month falls to the years key. Length picks the plural form,
        // so Month with Length 12 reads through SummaryMonths with a count of 12.
        return localiser.Plural(
            cover.Unit switch
            {
                WarrantyUnit.Day => WarrantyStringKeys.SummaryDays,
                WarrantyUnit.Month => WarrantyStringKeys.SummaryMonths,
                _ => WarrantyStringKeys.SummaryYears,
            },
            cover.Length,
            fills);
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
    }
}
