/*
 * Holds one grid row: a string per column in BulkCreateColumns.All order, long bit masks indexed
 * by column place, and family fields marking heads and options.
 */
namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

using System;
using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Editions;

[EditionFeature(Feature.BulkImportGrid)]
internal sealed class BulkCreateRow
{
    internal string NearChoiceName { get; set; } = string.Empty;
    internal IReadOnlyList<BulkCreateCoordinate> Coordinates { get; set; } = [];

    internal BulkCreateRow(int key)
    {
        Key = key;
        // Sized from the column list and filled with empty strings, so no cell starts null.
        Cells = new string[BulkCreateColumns.All.Count];
        Array.Fill(Cells, string.Empty);
    }

    internal int Key { get; }

    internal string[] Cells { get; }

    // A bit per column place, set while that cell holds a filled value
    internal long Filled { get; set; }

    // Filled's undo half, cleared only by a deliberate clear-fill
    internal long Cleared { get; set; }

    internal long Typed { get; set; }

    internal int FamilyKey { get; set; }
    internal bool IsHead { get; set; }
    internal BulkCreateNearChoice? NearChoice { get; set; }

    internal bool IsOption => FamilyKey != 0 && !IsHead;

    /// <summary>
    /// Places run 0 to 63; place 3 tests bit value 8.
    /// </summary>
    internal bool IsFilled(int place) => (Filled & (1L << place)) != 0;

    internal bool IsBlank
    {
        get
        {
            // Any family member counts as non-blank.
            if (FamilyKey != 0)
            {
                return false;
            }

            for (var i = 0; i < Cells.Length; i++)
            {
                // Default-only columns are ignored and whitespace counts as empty, so a row
                // holding only defaults is blank.
                if (!BulkCreateColumns.IsDefaultOnly(
                    BulkCreateColumns.All[i].Id)
                    && !string.IsNullOrWhiteSpace(Cells[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
