/*
 * Holds the resource keys for small shared controls: a scan field's mode switch, a stepper's two
 * buttons and two alert texts.
 */
namespace TalroVia.Presentation.Localisation;

public static class ComponentStringKeys
{
    public static readonly ResourceKey SwitchMode = ResourceKey.For("component.scan_field.switch_mode");
    public static readonly ResourceKey StepperDecrease = ResourceKey.For("component.stepper.decrease");
    public static readonly ResourceKey StepperIncrease = ResourceKey.For("component.stepper.increase");
    /// <summary>
    /// These two ids sit under shell.status.alert rather than component.
    /// </summary>
    public static readonly ResourceKey AlertNone = ResourceKey.For("shell.status.alert.none");
    public static readonly ResourceKey AlertRegion = ResourceKey.For("shell.status.alert.region");
}
