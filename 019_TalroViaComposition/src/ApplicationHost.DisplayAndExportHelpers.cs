using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using TalroVia.Adapters.Hardware.CustomerDisplay;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

/// <summary>
///     The one place the concrete system is wired together: the settings, the security services and the ready-made
///     view models each screen needs.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>The customer display's tunings, re-read for the given scope and the current display profile.</summary>
    private CustomerDisplayOptions CustomerDisplaySettings(SettingScopeContext scope)
    {
        // Re-read on every call, so a changed scope or display profile type takes effect at once.
        return CustomerDisplayOptions.Read(this.Settings, scope, this.customerDisplayProfile.Type);
    }

    /// <summary>The uploaded brand image at the chosen path, read each time it is asked for.</summary>
    private Func<ReadOnlyMemory<byte>> CustomerDisplayLogoSource(string chosen)
    {
        // The bytes are fetched on each call of the function, not when the function is created.
        return () => this.CustomerDisplayLogoBytes(chosen);
    }

    /// <summary>Queues the customer display's text presentation again whenever the handler fires.</summary>
    private EventHandler CustomerDisplayTextRequeue(NetworkCharacterDisplaySink sink,
        CustomerDisplayCoordinator coordinator)
    {
        return (_, _) => this.QueueCustomerDisplayText(sink, coordinator);
    }

    /// <summary>A localised line for the customer display's demonstration.</summary>
    private string CustomerDisplayDemoText(ResourceKey key)
    {
        ILocaliser localiser = this.InterfaceLanguages;
        return localiser.Text(key);
    }

    /// <summary>One frame of the demonstration's sample sale.</summary>
    private CustomerDisplayFrame CustomerDisplayDemoFrame(CustomerDisplayFrameKind kind, string shop,
        string idleMessage, CustomerDisplaySampleWords words)
    {
        return CustomerDisplaySampleSale.Build(kind, this.BaseCurrency, shop, idleMessage, words, DateTimeOffset.Now);
    }

    /// <summary>
    ///     The demonstration's timer tick: shows the next step's frame; after the last one the timer stops and the
    ///     window closes.
    /// </summary>
    private EventHandler CustomerDisplayDemoTick(CustomerDisplayFrameKind[] steps,
        FixedCustomerDisplayFrameSource source, DispatcherTimer timer, CustomerDisplayWindow window,
        CustomerDisplayViewModel model, string shop, string idleMessage, CustomerDisplaySampleWords words)
    {
        // The step counter is captured by the closure, so each handler returned here keeps its own
        // count and must be attached to one timer only.
        int step = 0;
        return (_, _) =>
        {
            // The demo starts at step 0, shown by whoever starts the timer, so the first tick
            // moves to step 1; a single-step list closes on the first tick.
            step++;
            if (step < steps.Length)
            {
                source.Show(this.CustomerDisplayDemoFrame(steps[step], shop, idleMessage, words));
                return;
            }
            // Stopping before closing keeps a later tick from reaching a closed window; the view
            // model is disposed last, once nothing will show another frame.
            timer.Stop();
            window.Close();
            model.Dispose();
        };
    }

    /// <summary>Whether the screen is the one the facts describe.</summary>
    private static bool IsTargetScreen(ScreenFacts target, Screen screen)
    {
        // Screens are matched only by their bounds, so two screens with equal bounds cannot be
        // told apart.
        return screen.Bounds == target.Bounds;
    }

    /// <summary>The business day an instant falls on.</summary>
    private DateOnly BusinessDayOf(DateTimeOffset instant)
    {
        return this.BusinessCalendar().DayOf(instant);
    }

    private IReadOnlyList<IStaffPersonTab> StaffPersonTabs(Guid staffUid, StaffMemberAdministration administration)
    {
        var tabs = new List<IStaffPersonTab>();
        // Person tabs are added before the commission tab, which fixes the order the tabs appear
        // in.
        this.AddStaffPersonTabs(staffUid, administration, tabs);
        this.AddStaffCommissionTab(staffUid, tabs);
        return tabs;
    }

    private IReadOnlyList<StaffRole> AssignableRoles()
    {
        // Archived roles are left out; the shipped Administrator comes first, then the operator's roles by name.
        var roles = new List<StaffRole>();
        // Sorting on the boolean puts false first, so the shipped Administrator leads; the rest
        // follow by name in the current culture, ignoring case.
        roles.AddRange(this.Roles.List().Where(role => !role.IsArchived)
            .OrderBy(role => role.Uid != ShippedRoles.AdministratorUid)
            .ThenBy(role => role.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(role => new StaffRole(role.Uid, role.Name)));
        return roles;
    }

    /// <summary>A staff member's name as staff pay shows it, empty for an unknown user.</summary>
    private string StaffPayNameOf(Guid uid)
    {
        User? user = this.Users.Find(uid);
        return user is not null ? PayInputBuilder.NameOf(user) : string.Empty;
    }

    /// <summary>The read-only store credit owed tab's page.</summary>
    private static Control StoreCreditOwedTabPage(StoreCreditOwedTabViewModel model)
    {
        return new StoreCreditOwedTabView { DataContext = model };
    }

    /// <summary>The staff owed tab's page.</summary>
    private static Control StaffOwedTabPage(StaffOwedTabViewModel model)
    {
        return new StaffOwedTabView { DataContext = model };
    }

    /// <summary>Writes a record table as a workbook or CSV file, under the operator's permission.</summary>
    private async Task<RecordExportOutcome> ExportRecordsAsync(ExportTableOperation operation,
        TableExportFormat format, RecordExportData data, Func<byte[], CancellationToken, Task<bool>> save,
        bool acceptUnrepresentable, CancellationToken token)
    {
        var columns = new List<TableExportColumn>();
        columns.AddRange(data.Columns.Select((column, index) => ExportColumn(data, column, index)));
        var rows = new List<IReadOnlyList<TableExportCell>>();
        rows.AddRange(data.Rows.Select(ExportRow));
        TableExport table = new TableExport(data.Title, data.Filters, columns,
            rows, this.BaseCurrency.DecimalPlaces,
            TableChromeText.PageFooter(this.InterfaceLanguages));
        GuardedOutcome<TableExportOutcome> outcome = await operation.InvokeAsync(this.Permissions.BeginActionAs(),
                new TableExportRequest(table, format, save, acceptUnrepresentable), token)
            .ConfigureAwait(continueOnCapturedContext: true);
        // Any verdict other than Allowed reports a denial with zero rows, and the export result is
        // not read at all.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return new RecordExportOutcome(RecordExportKind.Refused, 0, 0);
        }
        // Only a written table reports its row count and only an unrepresentable one reports the
        // character count; every other verdict carries zeros, and an unknown verdict counts as a
        // failure.
        return outcome.Result.Verdict switch
        {
            TableExportVerdict.Done => new RecordExportOutcome(RecordExportKind.Done, outcome.Result.Rows, 0),
            TableExportVerdict.Unrepresentable => new RecordExportOutcome(RecordExportKind.Unrepresentable, 0,
                outcome.Result.UnrepresentableCharacters),
            TableExportVerdict.Cancelled => new RecordExportOutcome(RecordExportKind.Cancelled, 0, 0),
            _ => new RecordExportOutcome(RecordExportKind.FileFailed, 0, 0)
        };
    }

    /// <summary>A column's kind: money, figures a spreadsheet can total, or text.</summary>
    private static TableExportColumn ExportColumn(RecordExportData data, RecordExportColumn column, int index)
    {
        TalroVia.Application.Interchange.TableCellKind kind;
        if (column.IsMoney)
        {
            kind = TalroVia.Application.Interchange.TableCellKind.Money;
        }
        else if (data.Rows.Count > 0 && data.Rows[0][index].Number.HasValue)
        {
            kind = TalroVia.Application.Interchange.TableCellKind.Count;
        }
        else
        {
            kind = TalroVia.Application.Interchange.TableCellKind.Text;
        }
        return new TableExportColumn(column.Header, kind, 0);
    }

    private static IReadOnlyList<TableExportCell> ExportRow(IReadOnlyList<RecordExportCell> row)
    {
        var cells = new List<TableExportCell>();
        cells.AddRange(row.Select(cell => cell.Number is decimal value
            ? TableExportCell.Numeric(cell.Display, value)
            : TableExportCell.Text(cell.Display)));
        return cells;
    }

    /// <summary>Whether an exported column of the data class holds money.</summary>
    private static bool IsMoneyColumn(DataClass dataClass, string column)
    {
        // The column names are compared exactly and case-sensitively; only the Products class has
        // money columns.
        return dataClass == DataClass.Products && (column == "price" || column == "cost");
    }

    private static RecordExportColumn RecordColumn(DataClass dataClass, string column)
    {
        return new RecordExportColumn(column, IsMoneyColumn(dataClass, column));
    }

    private static IReadOnlyList<RecordExportCell> RecordRow(DataClass dataClass, IReadOnlyList<string> columns,
        IReadOnlyList<string> row)
    {
        var cells = new List<RecordExportCell>();
        cells.AddRange(row.Select((cell, index) => RecordCell(dataClass, columns, cell, index)));
        return cells;
    }

    /// <summary>A cell, carrying its figure when it sits in a money column and reads as an invariant decimal.</summary>
    private static RecordExportCell RecordCell(DataClass dataClass, IReadOnlyList<string> columns, string cell,
        int index)
    {
        // AllowDecimalPoint alone rejects signs, thousands separators and spaces, so "-1.50" or
        // "1,000" stays text with no figure even in a money column.
        if (IsMoneyColumn(dataClass, columns[index])
            && decimal.TryParse(cell, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value))
        {
            return new RecordExportCell(cell, value);
        }
        return new RecordExportCell(cell, null);
    }

    /// <summary>
    ///     The largest value a bulk edit's stock changes move in any one reason's adjustment, and whether any of those
    ///     reasons always needs a second person.
    /// </summary>
    private (long Value, bool NeedsSecondPerson) BulkAdjustmentDemand(SaveBulkEditRequest request)
    {
        long value = 0L;
        bool needsSecondPerson = false;
        // Zero changes are dropped before grouping, so a reason whose changes are all zero neither
        // adds value nor asks for a second person.
        foreach (IGrouping<MovementReason, BulkEditStockChange> group in request.StockChanges
                     .Where(change => !change.Delta.IsZero)
                     .GroupBy(change => change.Reason))
        {
            var lines = new List<AdjustmentLineRequest>();
            lines.AddRange(group.Select(change =>
                new AdjustmentLineRequest(change.ProductUid, change.Delta, change.BatchUid, null, false)));
            var adjustment = new NewAdjustment(request.LocationUid, group.Key, request.StockNote ?? string.Empty,
                lines, null, null, null);
            // Each reason is valued as its own adjustment and only the largest is kept; two
            // reasons worth 30 and 50 give 50, not 80.
            value = Math.Max(value, AdjustmentValuation.ValueScaledUnits(this.StockedProducts, this.StockPositions,
                adjustment, this.BaseCurrency));
            // A single reason that always needs a second person is enough to set the flag for the
            // whole edit.
            needsSecondPerson |= AdjustmentReasons.AlwaysNeedsSecondPerson(group.Key);
        }
        return (value, needsSecondPerson);
    }

    /// <summary>Composes invoices and reads their save folder, both within the one scope.</summary>
    private (Func<FinalisedDocumentReceipt, string, InvoiceDocument> Compose, Func<string> SaveFolder)
        InvoiceSources(SettingScopeContext scope)
    {
        // Both functions capture the same scope, so invoices and their folder are resolved against
        // one context; a missing folder setting reads as an empty string.
        return ((document, band) => this.ComposeInvoice(scope, document, band, null, null, null),
            () => this.Settings.Effective<string>(SettingsCatalog.InvoiceSaveFolder, ref scope).Value
                  ?? string.Empty);
    }

    /// <summary>A brand's name, looked up once and then kept.</summary>
    private string BrandName(Dictionary<Guid, string> brands, Guid uid)
    {
        // A name found empty is also cached, so an unknown brand is looked up only once per
        // dictionary.
        if (brands.TryGetValue(uid, out string? name))
        {
            return name;
        }
        string found = this.Brands.Find(uid)?.Name ?? string.Empty;
        brands[uid] = found;
        return found;
    }

    /// <summary>A category's name, looked up once and then kept.</summary>
    private string CategoryName(Dictionary<Guid, string> categories, Guid uid)
    {
        // As with brands, an empty result for an unknown category is cached and not looked up
        // again.
        if (categories.TryGetValue(uid, out string? name))
        {
            return name;
        }
        string found = this.Categories.Find(uid)?.Name ?? string.Empty;
        categories[uid] = found;
        return found;
    }

    /// <summary>The product's first barcode that belongs to no pack.</summary>
    private string PrimaryBarcode(Guid uid)
    {
        // Pack barcodes are skipped; the first remaining one in the order ForProduct returns wins,
        // and a product with none gives an empty string.
        return this.Barcodes.ForProduct(uid)
            .Where(assigned => !assigned.PackUid.HasValue)
            .Select(assigned => assigned.Value)
            .FirstOrDefault() ?? string.Empty;
    }

    private static MonochromeBitmap LabelLogo(byte[]? logo, int dots)
    {
        // A missing logo is rendered from an empty byte array instead of being passed on as null.
        return ReceiptLogo.Render(logo ?? Array.Empty<byte>(), dots);
    }

    private string ProductName(Guid uid)
    {
        return this.Products.Find(uid)?.Name ?? string.Empty;
    }

    /// <summary>All of the product's barcodes that belong to no pack.</summary>
    private IReadOnlyList<string> ProductBarcodes(Guid uid)
    {
        var values = new List<string>();
        values.AddRange(this.Barcodes.ForProduct(uid)
            .Where(assigned => !assigned.PackUid.HasValue)
            .Select(assigned => assigned.Value));
        return values;
    }

    private static UnitDefinition? UnitOf(Dictionary<string, UnitDefinition> units, string code)
    {
        return units.TryGetValue(code, out UnitDefinition? unit) ? unit : null;
    }

    /// <summary>Whether a pepper is named by another device than this one.</summary>
    private static bool IsForeignPepper(DevicePepper own, DevicePepper pepper)
    {
        // A pepper counts as foreign when this device's own pepper does not claim its identifier.
        return !own.IsNamedBy(pepper.Identifier);
    }
}
