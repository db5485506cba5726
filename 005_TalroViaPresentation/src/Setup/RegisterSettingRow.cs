/*
 * Delegate form of IPointOfSaleSectionHost.Register, with the same parameters and return type.
 */
using System;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

public delegate SettingRowViewModel RegisterSettingRow(
    SettingSpec spec,
    Func<bool> isDirty,
    Func<bool> differsFromShipped,
    Action reset);
