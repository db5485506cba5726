using System.Collections.Immutable;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The form flow's view of a set of judged codes: each line's standing on the form, and whether
/// the whole thing may be taken. One place draws the line for the form's report and its enabled
/// take button, whatever shape the kinds take.
/// </summary>
/// <param name="Lines">One line per judged code, in the same order as the count's judgment.</param>
/// <param name="Form">Where the set stands now — the summary's face and the take button's gate.</param>
/// <param name="ComingBack">When the set touches exactly one device and it is not held, that device — else null.</param>
/// <param name="Devices">Every distinct device the draw has put its hand on, in the order named.</param>
[EditionFeature(Feature.POS)]
public sealed record DeviceCodeAssessment(
    IReadOnlyList<DeviceCodeLine> Lines,
    DeviceFormStanding Form,
    Serial? ComingBack,
    IReadOnlyList<Serial> Devices)
{
    /// <summary>
    /// True exactly when the form stands as a sale — the visit may take what stands on this form.
    /// </summary>
    public bool CanTake => Form is DeviceFormStanding.NewDevice or DeviceFormStanding.ComesBack;

    /// <summary>
    /// Reads the line-shapes together and draws the one line for the form.
    /// </summary>
    /// <param name="verdicts">The judged codes, in the count's judgment order (every code present).</param>
    /// <returns>The drawn form standing across every code offered.</returns>
    public static DeviceCodeAssessment Assess(IReadOnlyList<DeviceCodeVerdict> verdicts)
    {
        ArgumentNullException.ThrowIfNull(verdicts);
        // An empty set never reaches the loops: it stands as Empty, so CanTake is false and
        // nothing is offered for the take button.
        if (verdicts.Count == 0)
        {
            return new DeviceCodeAssessment([], DeviceFormStanding.Empty, null, []);
        }

        // Every device the draw touched, in first-found order; null (an open code's verdict)
        // names nothing. Held once: a device named on more than one code counts once.
        List<Serial> touched = new(2);
        foreach (DeviceCodeVerdict verdict in verdicts)
        {
            Serial? device = verdict.Device;
            // Devices are matched by Uid, not by reference, so two verdicts carrying separate
            // copies of one serial still count as one device.
            if (device is not null && touched.TrueForAll(found => found.Uid != device.Uid))
            {
                touched.Add(device);
            }
        }

        // A repeat is read from the kind alone; a repeated code carries no device and never adds
        // to touched.
        bool hasRepeated = verdicts.Any(verdict => verdict.Kind == DeviceCodeVerdictKind.RepeatedInBatch);
        bool hasHeldByAnother = touched.Exists(device => SerialStateRules.IsHeld(device.State));
        // A device comes back only when the set touches exactly one device and none is held.
        Serial? comingBack = touched is [{ } single] && !hasHeldByAnother ? single : null;

        List<DeviceCodeLine> lines = new(verdicts.Count);
        foreach (DeviceCodeVerdict verdict in verdicts)
        {
            // New codes depend on comingBack: with one returning device on the form, any new code
            // stands as another device rather than part of this sale.
            DeviceCodeStanding standing = verdict.Kind switch
            {
                DeviceCodeVerdictKind.RepeatedInBatch => DeviceCodeStanding.RepeatedOnForm,
                DeviceCodeVerdictKind.New => comingBack is null ? DeviceCodeStanding.NewCode : DeviceCodeStanding.NewCode,
                DeviceCodeVerdictKind.Held => DeviceCodeStanding.HeldByAnother,
                _ => comingBack is not null && verdict.Device?.Uid == comingBack.Uid
                    ? DeviceCodeStanding.ThisDevice
                    : DeviceCodeStanding.OfAnotherDevice,
            };
            lines.Add(new DeviceCodeLine(verdict.Code, standing, verdict.Device));
        }

        // Order sets precedence: a repeat outranks too many devices, which outranks a held device.
        // For example, two held devices stand as TooMany, not Stopped.
        DeviceFormStanding form = hasRepeated ? DeviceFormStanding.Repeated
            : touched.Count >= 2 ? DeviceFormStanding.TwoDevices
            : hasHeldByAnother ? DeviceFormStanding.InStock
            : comingBack is not null ? DeviceFormStanding.ComesBack
            : DeviceFormStanding.NewDevice;
        return new DeviceCodeAssessment(lines, form, comingBack, touched);
    }
}
