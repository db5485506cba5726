using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The count sheets: opening one at a location freezes its book stock, readings are
    /// recorded against it, and <see cref="Cancel"/> ends a sheet nothing was applied from.
    /// </summary>
    [EditionFeature(Feature.StockTaking)]
    public interface IStockCountStore
    {
        /// <summary>
        /// The count's header and sheet.
        /// </summary>
        StockCount Find(Guid uid);

        /// <summary>
        /// One section's rows, carrying the same frozen book stock
        /// <see cref="Find"/>'s sheet does — and empty for an unknown section.
        /// </summary>
        IReadOnlyList<CountingLine> SheetForCounting(Guid countUid, string section = null);
        /// <summary>
        /// At most limit counts.
        /// </summary>
        IReadOnlyList<StockCount> List(int limit);

        /// <summary>
        /// Freezes each of the location's stocked products' book stock in base units and
        /// opens the count. Returns the sheet's uid.
        /// </summary>
        string Open(StockCount count, Guid actorUid);

        /// <summary>
        /// Records a reading for a product. Returns whether this one recorded.
        /// </summary>
        bool Record(CountEntry entry);

        /// <summary>
        /// Closes the sheet as an adjustment has been posted for it;
        /// <paramref name="uncountedToZero"/> is the confirmation that unrecorded products
        /// were counted at zero.
        /// </summary>
        void MarkApplied(Guid countUid, Guid adjustmentUid,
            Guid? approverUid, bool uncountedToZero);

        /// <summary>The counter abandoned it: closed, nothing posted.</summary>
        void Cancel(Guid countUid);

        /// <summary>
        /// Moves the count to another operational status, stamping the acting user.
        /// </summary>
        void MoveTo(Guid countUid, StockCountStatus status, Guid actorUid);

        /// <summary>
        /// Opens a recount for a chosen handful of products and puts the count back to
        /// being counted. Returns how many products were queued.
        /// </summary>
        int OpenRecount(Guid countUid, IReadOnlyList<Guid> productUids, Guid actorUid);

        /// <summary>
        /// The whole sheet for export.
        /// </summary>
        CountSheetExport SheetForExport(Guid countUid, bool mayDisclose);

        /// <summary>
        /// Records a returned sheet's counted figures.
        /// </summary>
        CountImportOutcome ImportReadings(CountSheetImport import);

        /// <summary>
        /// Files a batch of products under one section.
        /// Returns how many products were newly placed here.
        /// </summary>
        int PlaceInSection(Guid countUid, string section, IReadOnlyList<Guid> productUids);

        /// <summary>
        /// Puts one counter on a section's worklist, or — where <paramref name="assign"/>
        /// is false — takes them off it.
        /// </summary>
        void Assign(Guid countUid, CountAssignment assignment, Guid assignedBy, bool assign);

        /// <summary>
        /// Each assignment names exactly one section; a counter on two sections appears twice.
        /// </summary>
        IReadOnlyList<CountAssignment> AssigneesOf(Guid countUid);
        /// <summary>
        /// The sections the count's lines are filed under.
        /// </summary>
        IReadOnlyList<string> SectionsOf(Guid countUid);
    }
}
