/*
 * Count commands are None 0, the default, then NewCount 1 through Back 10, tagged with the
 * StockCounts edition feature attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StockCounts)]
public enum CountCommand
{
    None = 0,

    NewCount = 1,

    Start,

    ToggleMode,

    Finish,

    Recount,

    BeginApply,

    Apply,

    ConfirmCancel,

    RecordBatch,

    Back
}
