/*
 * Drawer modes are Edit 1 and Check 2, so zero names neither.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.IntakeDetails)]
public enum DeviceDrawerMode
{
    Edit = 1,

    Check
}
