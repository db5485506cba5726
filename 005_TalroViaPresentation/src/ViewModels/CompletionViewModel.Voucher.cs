namespace TalroVia.Presentation.ViewModels;

using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    /// <summary>
    /// Moves the highlight one row in the direction of <paramref name="step"/>. It walks
    /// <see cref="Slots"/>, which lists the receipt under every printer when there is a choice of
    /// printer. Returns <c>false</c> when the rows do not take the key: nothing left to produce,
    /// a copy under way, or the share prompt open.
    /// </summary>
    public bool MoveSelection(int step)
    {
        // True is returned whenever the rows take the key, even if no other live row is found and
        // the highlight stays.
        if (!HasLiveRows || _busy || IsSharePromptOpen)
        {
            return false;
        }

        List<(CompletionDestination Destination, Guid? Printer)> slots = Slots();

        // Start at the row the cashier is on, then walk past anything it cannot be asked for rather
        // than stopping on it - the highlight has no business resting where Enter would do nothing.
        // With nothing live selected, moving down starts from the top and moving up from the bottom.
        int index = _selected is CompletionDestination current && IsLiveRow(current)
            ? SlotIndex(slots, current)
            : step > 0 ? -1 : slots.Count;

        for (int next = index + Math.Sign(step); next >= 0 && next < slots.Count; next += Math.Sign(step))
        {
            // Only the destination is checked, so per-printer receipt slots are all skipped once
            // any copy of the receipt is produced.
            if (!IsLiveRow(slots[next].Destination))
            {
                continue;
            }

            _selected = slots[next].Destination;
            // Single-row destinations carry no printer, so the last chosen printer is kept for
            // when the cashier returns to the receipt.
            _selectedPrinter = slots[next].Printer ?? _selectedPrinter;
            Refresh();
            break;
        }

        return true;
    }
}
