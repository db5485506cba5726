/*
 * Alert card kinds run from Stock at 0 to Counter at 3, tagged with the Reports edition feature
 * attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Setup;

[EditionFeature(Feature.Reports)]
public enum AlertCardKind
{
    Stock = 0,

    Money,

    Backup,

    Counter
}
