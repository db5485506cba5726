using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Which parts of a sold unit's lifetime go on paper.
/// </summary>
/// <remarks>
/// <para>
/// The device checkbox group at design time. Identifiers, condition, PTA and carrier lock print
/// by default: a store selling phones wants the IMEI on the thermal receipt; one that only ever
/// sells bare hardware may switch one off. The fault list defaults to off — it is most of a page.
/// </para>
/// <para>
/// A record rather than six <see langword="bool"/>s: the settings view binds a group of device
/// controls to one value.
/// </para>
/// </remarks>
[EditionFeature(Feature.TalroVia)]
internal readonly record struct DevicePaperOptions(
        bool Serial,
        bool Imei,
        bool Condition,
        bool Pta,
        bool Carrier,
        bool Faults)
{
        /// <summary>The defaults: everything but the fault list.</summary>
        internal static DevicePaperOptions Standard { get; } = new(true, true, true, true, true, false);

        /// <summary>
        /// Maps the design's six switches in the order of the record's parameters; a swapped
        /// argument here would silently swap two facets.
        /// </summary>
        internal static DevicePaperOptions Of(ReceiptDesign design) => new(
                design.ShowSerial, design.ShowImei, design.ShowCondition, design.ShowPta,
                design.ShowCarrierLock, design.ShowFaults);

        /// <summary>Whether any facet of the group is switched on.</summary>
        internal bool PrintsAnything => Serial || Imei || Condition || Pta || Carrier || Faults;
}

/// <summary>
/// The identity, condition and lifetime of a physical device, aligned for a sales document.
/// </summary>
/// <remarks>
/// <para>
/// The copy is read per line, not as one "sold unit": one line of a receipt may be a sale of a
/// device and the next an ordinary item.
/// </para>
/// </remarks>
[EditionFeature(Feature.TalroVia)]
internal static class DeviceOnPaper
{
        /// <summary>
        /// The copy held against a snapshot line, from the adapter's map or from the snapshot
        /// itself.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Null where neither the map nor the snapshot holds a line at that index.
        /// </para>
        /// </remarks>
        internal static UnitFactsCopy CopyOf(
                System.Func<System.Guid, IReadOnlyDictionary<int, UnitFactsCopy>> read,
                FinalisedDocumentReceipt document,
                int lineIndex)
        {
                UnitFactsCopy mapped;
                // The map wins over the snapshot: a line found there is returned even if the
                // snapshot also holds one at that index. The map is read again on every call.
                if (read != null && read(document.DocumentUid).TryGetValue(lineIndex, out mapped))
                {
                        return mapped;
                }
                // A negative or out-of-range index yields null instead of throwing, as does a
                // snapshot line with no copy.
                return lineIndex >= 0 && lineIndex < document.Lines.Count
                        ? document.Lines[lineIndex].Facts : null;
        }

        /// <summary>The copy's paper codes, or what was stored where there is none.</summary>
        internal static List<string> Codes(UnitFactsCopy copy, FinalisedReceiptLine line,
                ILocaliser localiser, IValueFormatter formatter)
                => Codes(copy, line, localiser, formatter, DevicePaperOptions.Standard);

        /// <summary>As above, with the per-facet on-paper switches applied.</summary>
        internal static List<string> Codes(UnitFactsCopy copy, FinalisedReceiptLine line,
                ILocaliser localiser, IValueFormatter formatter,
                DevicePaperOptions options)
        {
                // Only a copy with at least one code takes this path; a copy without codes falls
                // back to the stored serial and secondary code, so the facts printed later may sit
                // beside codes read from the line.
                if (copy != null && copy.Codes != null && copy.Codes.Count > 0)
                {
                        // The switches are passed Imei first, then Serial, the reverse of their
                        // order in the options record.
                        return new DeviceFactsFormatter(localiser, formatter).PaperCodes(copy, options.Imei, options.Serial).ToList();
                }
                var output = new List<string>();
                // Serial first, then the secondary code.
                foreach (var value in new[] { line.SerialNo, line.Imei2 }.Where(text => text.Length > 0))
                {
                        // The label follows the shape of the value, not the field it came from: a
                        // serial that reads as an IMEI prints and hides as one.
                        DeviceCodeKind normalised = DeviceCodes.KindOf(value);
                        // An IMEI obeys the Imei switch; every other kind, MAC address included,
                        // obeys the Serial switch.
                        if (normalised == DeviceCodeKind.Imei ? !options.Imei : !options.Serial)
                        {
                                continue;
                        }
                        // Anything not recognised as an IMEI or MAC address is labelled as a
                        // serial number.
                        ResourceKey key = normalised switch
                        {
                                DeviceCodeKind.Imei => ReceiptDesignPrintingKeys.Imei,
                                DeviceCodeKind.MacAddress => DeviceStringKeys.PaperMacAddress,
                                _ => DeviceStringKeys.PaperSerialNumber,
                        };
                        // The value reaches the localised text through the "number" placeholder;
                        // the key is matched ordinally.
                        output.Add(localiser.Text(key,
                                new Dictionary<string, string>(System.StringComparer.Ordinal) { ["number"] = value }));
                }
                // Empty where both stored values are blank or every one is switched off.
                return output;
        }

        /// <summary>
        /// The colour and condition line, or the empty string where there is nothing to print
        /// — the printer omits empty lines.
        /// </summary>
        internal static string Facts(UnitFactsCopy copy, ILocaliser localiser, IValueFormatter formatter)
                => copy != null ? new DeviceFactsFormatter(localiser, formatter).PaperFacts(copy) : string.Empty;

        /// <summary>
        /// The device lines of a snapshot line or of a stock print, codes then facts, then the
        /// fault list where it is switched on.
        /// </summary>
        internal static List<string> Lines(UnitFactsCopy copy, FinalisedReceiptLine line,
                ILocaliser localiser, IValueFormatter formatter)
                => Lines(copy, line, localiser, formatter, DevicePaperOptions.Standard);

        /// <summary>As above, with the per-facet on-paper switches applied.</summary>
        internal static List<string> Lines(UnitFactsCopy copy, FinalisedReceiptLine line,
                ILocaliser localiser, IValueFormatter formatter,
                DevicePaperOptions options)
        {
                // Codes come first even when there is no copy, so a plain line with a stored
                // serial still prints its code.
                List<string> output = Codes(copy, line, localiser, formatter, options);
                if (copy != null)
                {
                        var device = new DeviceFactsFormatter(localiser, formatter);
                        string facts = device.PaperFacts(copy, options.Condition, options.Pta,
                                options.Carrier);
                        // Null and empty both mean nothing to print, so no blank line is added.
                        if (facts != null && facts.Length > 0)
                        {
                                output.Add(facts);
                        }
                        // The fault list is added only when its switch is on, and always after
                        // codes and facts.
                        if (options.Faults)
                        {
                                string faults = device.PaperFaults(copy);
                                if (faults != null && faults.Length > 0)
                                {
                                        output.Add(faults);
                                }
                        }
                }
                return output;
        }
}
