/*
 * Focus boxes are Scan 0, the default, then Serial 1 and Second 2.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.IntakeDetails)]
public enum DeviceFocusBox
{
    Scan = 0,

    Serial,

    Second
}
