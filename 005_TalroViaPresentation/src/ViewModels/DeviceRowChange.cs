/*
 * Change kinds are Code 1, Value 2 and Fact 3, so zero names none.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.IntakeDetails)]
public enum DeviceRowChange
{
    Code = 1,

    Value,

    Fact
}
