/*
 * Paste states are Unchecked 0, the default, then Ready, Decide and Fix.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.IntakeDetails)]
public enum DevicePasteState
{
    Unchecked = 0,

    Ready,

    Decide,

    Fix
}
