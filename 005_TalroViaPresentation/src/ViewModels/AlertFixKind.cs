/*
 * Fix kinds are Navigate 0, the default, then OpenAlert 1 and BackUpNow 2.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Reports)]
public enum AlertFixKind
{
    Navigate = 0,

    OpenAlert,

    BackUpNow
}
