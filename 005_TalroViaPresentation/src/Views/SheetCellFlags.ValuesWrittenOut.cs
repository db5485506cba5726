/*
 * Combinable bit flags for a sheet cell's state and look; each is a distinct power of two, so
 * Changed|Locked is 9.
 */
namespace TalroVia.Presentation.Views;

using System;

[Flags]
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public enum SheetCellFlags
{
    None = 0,
    Changed = 1,
    Refused = 2,
    Advisory = 4,
    Locked = 8,
    Muted = 16,
    Italic = 32,
    Strong = 64,
    TickOn = 128,
    DeltaDown = 256,
    DeltaUp = 512,
    TonePositive = 1024,
    ToneNegative = 2048,
    Chip = 4096,
    HoverChip = 8192,
}
