/*
 * Tabs are Open 0, the default, then Seen 1 and History 2, tagged with the Reports edition feature
 * attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Reports)]
public enum AlertCentreTab
{
    Open = 0,

    Seen,

    History
}
