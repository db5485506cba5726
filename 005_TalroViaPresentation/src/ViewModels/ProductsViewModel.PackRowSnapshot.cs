using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel
{
    /// <summary>
    /// One pack row as a stopped save leaves it, so the staging can be put back after the form
    /// reloads: what was typed and marked, and which saved pack (if any) it now stands for. Row keys
    /// (the row itself, the row its holds count is of, the default sold-as / bought-as rows) are
    /// carried as the saved pack's uid wherever the save got as far as saving that row.
    /// </summary>
    private sealed record PackRowSnapshot(
        Guid RowId,
        Guid? SavedUid,
        string UnitCode,
        string PriceText,
        bool IsSold,
        bool IsBought,
        string StagedBarcode,
        string BarcodeError,
        Guid? BarcodeHolderUid,
        bool IsMarkedArchived,
        bool IsRestoring,
        string SaveError,
        bool HoldsTouched,
        string HoldsText,
        Guid? HoldsOfKey,
        Guid SoldAsKey,
        Guid BoughtAsKey)
    {
        /// <param name="uids">Row key to saved pack uid, for every row saved so far (saved rows map to themselves).</param>
        public static PackRowSnapshot Of(PackRowViewModel row, Dictionary<Guid, Guid> uids, ProductsViewModel page)
        {
            Guid Key(Guid rowKey) => uids.TryGetValue(rowKey, out Guid uid) ? uid : rowKey;

            return new PackRowSnapshot(
                row.RowId,
                row.Saved?.Uid ?? (uids.TryGetValue(row.RowId, out Guid saved) ? saved : null),
                row.UnitCode,
                row.PriceText,
                row.IsSold,
                row.IsBought,
                row.StagedBarcode,
                row.BarcodeError,
                row.BarcodeHolderUid,
                row.IsMarkedArchived,
                row.IsRestoring,
                row.SaveError,
                row.HoldsTouched,
                row.HoldsText,
                row.HoldsOf is { } of ? Key(of.Key) : null,
                Key(page.soldAsKey),
                Key(page.boughtAsKey));
        }
    }
}
