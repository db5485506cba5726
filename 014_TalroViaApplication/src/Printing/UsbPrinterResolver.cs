namespace TalroVia.Application.Printing;

/// <summary>
/// Decides whether the printer the user named is the one sitting on the desk today.
///
/// <para>Two printers do not share a serial number in practice — they share a <c>VID:PID</c> — so a
/// configured serial that is absent from the bus names a printer that is standing elsewhere, not a
/// printer that is broken. Similarly, the same model moved to another port must still be found: a
/// customer unplugs a cable, plugs it back in, and the cash drawer stops opening.</para>
///
/// <para>The order below is deliberate and is NOT "prefer the first match":</para>
/// <list type="number">
///   <item>restrict to the configured model;</item>
///   <item>if more than one is present and we actually know a serial, narrow to that serial — this
///         is what disambiguates the shop's two identical receipt printers;</item>
///   <item>otherwise prefer the configured port, because a printer does not move without a person;</item>
///   <item>only then fall back to whatever is present of that model, and say so.</item>
/// </list>
/// </summary>
public static class UsbPrinterResolver
{
    /// <summary>Resolves the configured printer against the <paramref name="present"/> set.</summary>
    public static UsbPrinterMatch<TDevice> Resolve<TDevice>(
        UsbPrinterAddress configured,
        IReadOnlyList<TDevice> present,
        Func<TDevice, UsbPrinterAddress> addressOf)
    {
        ArgumentNullException.ThrowIfNull(configured);
        ArgumentNullException.ThrowIfNull(present);
        ArgumentNullException.ThrowIfNull(addressOf);

        // Matching by model first means every later filter only ever narrows within the configured
        // VID:PID; a device of another model can never come out of this method.
        var sameModel = present.Where(device => addressOf(device).IsSameModel(configured)).ToList();

        // The receipt printer and the label printer can be the same model. Without this step the
        // resolver would "find" a label printer and send receipt bytes to it.
        if (sameModel.Count > 1 && configured.Serial.Length > 0)
        {
            // Case is ignored because serial strings can come back in either case depending on how
            // the descriptor was read.
            var bySerial = sameModel
                .Where(device => string.Equals(addressOf(device).Serial, configured.Serial,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            // When no candidate carries the configured serial, only candidates whose serial is
            // blank stay in; one reporting a different non-blank serial is dropped, and if none
            // are blank the list becomes empty.
            if (bySerial.Count == 0)
            {
                // Descriptor reads failed for every candidate (no elevation yet, or a device that
                // will not report a serial). A blank serial is "unknown", and unknown does not
                // exclude — refusing here would strand a perfectly good printer behind an OS quirk.
                bySerial = sameModel.Where(device => addressOf(device).Serial.Length == 0).ToList();
            }

            // From here on sameModel may hold fewer devices than are present of that model, so the
            // port and fallback checks below only ever see the serial-filtered set.
            sameModel = bySerial;
        }

        // A blank configured location skips the port check entirely rather than matching devices
        // whose location is also blank.
        if (configured.Location.Length > 0)
        {
            var sameSpot = sameModel
                .Where(device => string.Equals(addressOf(device).Location, configured.Location,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (sameSpot.Count > 0)
            {
                // Several devices on the configured port still go through Decide, so two at the
                // same location come back Ambiguous rather than the first of them.
                return Decide(sameSpot, matchedOnAnotherPort: false);
            }
        }

        // Reached when no device sits on the configured port; a serial match here means the same
        // printer has moved.
        if (configured.Serial.Length > 0)
        {
            var sameSerial = sameModel
                .Where(device => string.Equals(addressOf(device).Serial, configured.Serial,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (sameSerial.Count > 0)
            {
                return Decide(sameSerial, matchedOnAnotherPort: true);
            }
        }

        // Empty here covers both "no device of that model" and "serial filtering removed all of
        // them"; both report NotConnected.
        if (sameModel.Count == 0)
        {
            return new UsbPrinterMatch<TDevice>(UsbPrinterResolution.NotConnected, default, false);
        }

        // Last resort: one device of the model is accepted but flagged as found elsewhere, so the
        // caller can tell the match is weaker.
        return Decide(sameModel, matchedOnAnotherPort: true);
    }

    private static UsbPrinterMatch<TDevice> Decide<TDevice>(List<TDevice> candidates, bool matchedOnAnotherPort)
    {
        // Zero candidates also land here and report Ambiguous; every caller passes a non-empty
        // list, so in practice this means two or more.
        if (candidates.Count != 1)
        {
            // We know it is that model, but two identical printers remain and we cannot tell them
            // apart. Guessing wrong sends a six-page report to the counter or a till tape to the
            // stock room; refusing keeps the drawer shut and leaves the cashier a message that says
            // there are two of them.
            return new UsbPrinterMatch<TDevice>(UsbPrinterResolution.Ambiguous, default, false);
        }

        // The port flag is passed on only for a single match; Ambiguous always reports false.
        return new UsbPrinterMatch<TDevice>(UsbPrinterResolution.Found, candidates[0], matchedOnAnotherPort);
    }
}
