using TalroVia.Application.Reporting;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A period a page runs over: the preset it was chosen as (Custom for dates picked by hand) and the dates
/// that preset gave on the day it was chosen.
/// </summary>
public readonly record struct DurationSelection(ReportPreset Preset, ReportRange Range);
