/*
 * Bundles the services and callbacks that barcode label printing uses into one immutable record.
 * It covers localisation and formatting, label composition and run sending, product, batch and
 * source-document lookups, and optional host actions such as opening files or hardware setup. Most
 * dependencies are delegates, so each value is produced when the delegate is invoked, not fixed
 * when the record is built. Every required member must be set in the object initializer, while
 * nullable members are null when omitted. Because the members are init-only, a copy with some
 * entries replaced can be made with a with-expression.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.Labels;

[EditionFeature(Feature.BarcodeLabels)]
public sealed record BarcodeLabelsPrintServices
{
    public required ILocaliser Localiser { get; init; }

    public required IValueFormatter Formatter { get; init; }

    public required Func<DesignedLabelComposer> NewComposer { get; init; }

    /// <summary>
    /// The factory delegate takes a nullable Guid, so a caller may build a factory without
    /// supplying an identifier.
    /// </summary>
    public required Func<Guid?, LabelRunRequestFactory> NewFactory { get; init; }

    public required LabelRunSender Sender { get; init; }

    public required Func<UserActor> Actor { get; init; }

    public required Func<Guid> NewRunUid { get; init; }

    public required Func<int> RollDotsPerInch { get; init; }

    public required Func<BarcodeLabelsPrinterFacts> Printer { get; init; }

    /// <summary>
    /// The search is asynchronous and takes a CancellationToken, so a caller can cancel a lookup
    /// that is still pending.
    /// </summary>
    public required Func<string, CancellationToken, Task<IReadOnlyList<LabelRunProductMatch>>> FindProducts { get; init; }

    /// <summary>
    /// Optional members like this one stay null unless set, so callers must check them before use.
    /// </summary>
    public IProductPicking? Picking { get; init; }

    public Func<string, LabelRunProductMatch>? FindBarcode { get; init; }

    public required Func<Guid, Product?> FindProduct { get; init; }

    public required Func<Guid, Batch?> FindBatch { get; init; }

    public required Func<Guid, IReadOnlyList<Batch>> BatchesOf { get; init; }

    public required Func<IReadOnlyList<LabelRunSourceDocument>> GoodsReceived { get; init; }

    public required Func<IReadOnlyList<LabelRunSourceDocument>> Counts { get; init; }

    public required Func<Guid, IReadOnlyList<LabelRunSourceLine>> LinesOfGoodsReceived { get; init; }

    public required Func<Guid, IReadOnlyList<LabelRunSourceLine>> LinesOfCount { get; init; }

    /// <summary>
    /// This is null when not supplied, as are the other nullable delegates below, so each one needs
    /// a null check before it is invoked.
    /// </summary>
    public Func<Guid, LabelRunPromotionLines>? LinesOfPromotion { get; init; }

    public Func<IReadOnlyList<Guid>, IReadOnlyList<LabelRunSourceLine>>? LinesOfDevices { get; init; }

    public Func<Guid, LabelDeviceChoices>? DevicesOf { get; init; }

    public Func<IReadOnlyList<Guid>, IReadOnlyList<LabelRunSourceLine>>? LinesOfProducts { get; init; }

    public required Func<IReadOnlyList<BarcodeLabelsSourceChoice>> Categories { get; init; }

    public required Func<IReadOnlyList<BarcodeLabelsSourceChoice>> Suppliers { get; init; }

    public required Func<Guid, int, IReadOnlyList<LabelRunSourceLine>> LinesOfCategory { get; init; }

    public required Func<Guid, int, IReadOnlyList<LabelRunSourceLine>> LinesOfSupplier { get; init; }

    public INotifier? Notifier { get; init; }

    public Func<BarcodeLabelsStockSource>? ReadStockSource { get; init; }

    public Func<bool>? OpenHardwareSetup { get; init; }

    public Func<Guid, bool>? OpenDesign { get; init; }

    public Func<string, Task<bool>>? OpenFile { get; init; }

    public Func<string, CancellationToken, Task<bool>>? SheetFileSaved { get; init; }

    public Func<Task<string>>? ChooseSheetDestination { get; init; }

    public Func<string, string, Task<bool>>? CopySheetFile { get; init; }

    public Func<DateOnly>? BusinessDay { get; init; }

    /// <summary>
    /// This is not required, so it stays TimeSpan.Zero unless the initializer sets it.
    /// </summary>
    public TimeSpan PreviewDelay { get; init; }
}
