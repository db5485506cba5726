using TalroVia.Application.Catalog;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Core.Editions;
using System.Security.Cryptography;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>Adds a random barcode that neither this form nor any other product holds yet.
    /// Returns false when every attempt collided.</summary>
    public async Task<bool> AddRandomBarcodeAsync(CancellationToken cancellationToken = default)
    {
        barcodeError = string.Empty; barcodeNote = string.Empty;
        string prefix = RandomBarcodePrefix();
        for (int attempt = 0; attempt < RandomBarcodeAttempts; attempt++)
        {
            string candidate = NewRandomBarcode(prefix);
            // Cheap check against the form first, so codes already on the form skip the catalogue
            // lookup.
            if (HoldsBarcode(candidate)) continue;
            // The catalogue lookup runs off the UI thread, and ConfigureAwait(true) brings the
            // rest back onto it, since staging touches the bound row list.
            var holder = await Task.Run(() => HolderOf(candidate), cancellationToken).ConfigureAwait(true);
            // The form is checked again after the await, because a code staged by the operator
            // during the lookup would otherwise be staged twice.
            if (holder is not null || HoldsBarcode(candidate)) continue;
            Stage(candidate);
            NotifyBarcodeState();
            return true;
        }
        barcodeError = Localiser.Text(ProductsPageStringKeys.BarcodeRandomFailed);
        NotifyBarcodeState();
        return false;
    }

    /// <summary>Unstaging a chip is immediate.</summary>
    public bool RemoveStagedBarcode(string value)
    {
        // Nothing changes when the value isn't staged, so the view isn't notified for a no-op.
        if (!stagedBarcodes.Remove(value)) return false;
        SyncPendingBarcodeRows();
        barcodeNote = string.Empty;
        NotifyBarcodeState();
        return true;
    }

    private void ResetBarcodeStaging()
    {
        stagedBarcodes.Clear(); barcodeNote = string.Empty;
    }

    /// <summary>Stage or random issue at save — stock is only about selling it, so a product with no
    /// code yet still comes out carrying one a scanner can read. Returns false when acceptance refused.</summary>
    private async Task<bool> PrepareBarcodesForSaveAsync(CancellationToken cancellationToken)
    {
        // A refused acceptance stops the save before anything is issued.
        if (!await AcceptBarcodeAsync(cancellationToken).ConfigureAwait(true)) return false;
        // A random code is issued only when the product has no staged or saved code, and only when
        // writing is allowed. A failed issue doesn't block the save, so the product can still save
        // without a code.
        issuedForSave = null;
        if (stagedBarcodes.Count == 0 && !HasSavedBarcodeRows
            && !CanGenerateBarcode && IsWriteAllowed && await AddRandomBarcodeAsync(cancellationToken).ConfigureAwait(true))
            issuedForSave = stagedBarcodes[^1];
        return true;
    }

    /// <summary>The random code the last save issued, taken back when that save is refused.</summary>
    private string? issuedForSave;

    /// <summary>Stops at the first refusal and keeps what is left staged so the operator can retry.</summary>
    private async Task<List<string>> AssignRemainingBarcodesAsync(UserActor actor, Guid productUid, CancellationToken cancellationToken)
    {
        // Only the codes after the first are assigned here; the first staged code is treated as
        // the one already saved with the product, so assigning it again would duplicate it.
        if (stagedBarcodes.Count > 0) stagedBarcodes.RemoveAt(0); // accepted code already written with the product
        var left = stagedBarcodes.ToList();
        // Loops over a snapshot so clearing the staged list after the loop can't disturb the
        // enumeration. On a refusal, left still holds the refused code and everything after it,
        // ready to be restored.
        foreach (string code in stagedBarcodes.ToArray())
        {
            var outcome = await administration.AssignBarcode.InvokeAsync(actor,
                new AssignBarcodeRequest(productUid, code, 1, null), cancellationToken).ConfigureAwait(true);
            if (!BarcodeWasAssigned(outcome)) { Record(outcome); return left; }
            left.Remove(code);
        }
        stagedBarcodes.Clear();
        return left;
    }

    private void RestoreStagedBarcodes(IEnumerable<string> codes)
    {
        stagedBarcodes.Clear(); stagedBarcodes.AddRange(codes);
        SyncPendingBarcodeRows();
        NotifyBarcodeState();
    }

    private static bool BarcodeWasAssigned(GuardedOutcome<CatalogEditOutcome> outcome) =>
        outcome.Verdict == GuardVerdict.Executed
        && outcome.Result.Verdict is CatalogEditVerdict.Applied;

    // Already held on this form: staged, or saved on the product being edited.
    private bool HoldsBarcode(string value) =>
        stagedBarcodes.Contains(value, StringComparer.Ordinal)
        || BarcodeRows.Any(row => !row.IsPending && string.Equals(row.Value, value, StringComparison.Ordinal));

    private (Guid ProductUid, string ProductName)? HolderOf(string value)
    {
        var holder = GtinFormMatch.FindHolder(barcodes, value, editing);
        if (holder is null) return null;
        // A holder with no matching product still counts, with an empty name.
        return (holder.ProductUid, products.Find(holder.ProductUid)?.Name ?? string.Empty);
    }

    private void Stage(string value)
    {
        stagedBarcodes.Add(value);
        SyncPendingBarcodeRows();
    }

    private void SyncPendingBarcodeRows()
    {
        // Removes pending rows back to front so RemoveAt never shifts an index the loop hasn't
        // reached yet. Saved rows stay where they are.
        for (int i = BarcodeRows.Count - 1; i >= 0; i--)
            if (BarcodeRows[i].IsPending) BarcodeRows.RemoveAt(i);
        // Staged-but-unsaved codes sit in the same row list as the saved ones — told apart by IsPending and
        // shown as Temp until the product saves.
        foreach (string code in stagedBarcodes) BarcodeRows.Add(new BarcodeChipViewModel(code, 1, string.Empty, true, ""));
    }

    private void EmptyBarcodeBox() { Barcode = string.Empty; Notify(nameof(Barcode)); }

    /// <summary>One place for every barcode fact the view re-reads, so the note, the error and
    /// the staged list never drift into separate notification calls.</summary>
    private void NotifyBarcodeState()
    {
        Notify(nameof(BarcodeError)); Notify(nameof(BarcodeNote));
        Notify(nameof(HasStagedBarcodes));
        Notify(nameof(HasBarcodeRows));
        NotifyEdited();
    }

    private string RandomBarcodePrefix()
    {
        string issue = barcodeIssuePrefix().Trim();
        // An issue prefix is used only when it is 1 to 11 ASCII digits, which leaves at least one
        // random digit in the 12-digit body. Anything else falls back to InStorePrefix.
        return issue.Length is > 0 and < 12 && issue.All(char.IsAsciiDigit) ? issue : InStorePrefix;
    }

    private static string NewRandomBarcode(string prefix)
    {
        var body = new char[12];
        for (int i = 0; i < body.Length; i++)
            body[i] = i < prefix.Length ? prefix[i] : (char)('0' + RandomNumberGenerator.GetInt32(10));
        string code = new(body);
        // Appending the EAN-13 check digit to the 12-digit body gives a 13-digit code.
        return code + BarcodeGenerator.Ean13CheckDigit(code);
    }

    /// <summary>When the chosen category carries its own expiry settings, the hidden controls adopt
    /// them; otherwise they fall back to the edition's or the business type's defaults. Never applied
    /// while editing.</summary>
    private void ApplyCategoryExpiryDefaults(Guid? categoryUid)
    {
        // Editing an existing product keeps its own expiry settings, so category defaults never
        // overwrite them.
        if (editing is not null) return;
        // Category settings apply only when the edition has expiry and the category actually
        // carries an opinion; otherwise the business-type defaults below are used.
        if (EditionFeatures.Has(Feature.Expiry) && categoryUid is { } uid
            && categoryExpiry.TryGetValue(uid, out var saved) && saved.HasOpinion)
        {
            expiryTracked = saved.ExpiryTracked;
            batchTracked = saved.BatchTracked;
            ExpiryReturnDays = Days(saved.ReturnDays);
            ExpiryDiscountDays = Days(saved.DiscountDays);
            OnExpiry = saved.OnExpiry is { } action
                ? ExpiryActions.FirstOrDefault(choice => choice.Action == action, ExpiryActions.Count > 0 ? ExpiryActions[0] : default)
                : ExpiryActions.Count > 0 ? ExpiryActions[0] : default;
            return;
        }

        // Expiry not in this edition's profile: fall back to the plain-sale defaults.
        if (!EditionFeatures.Has(Feature.Expiry))
        {
            expiryTracked = false;
            batchTracked = false;
            ExpiryReturnDays = Days(null);
            ExpiryDiscountDays = Days(null);
            OnExpiry = ExpiryActions.Count > 0 ? ExpiryActions[0] : default;
            return;
        }

        expiryTracked = BusinessTypes.TracksExpiryByDefault(businessType());
        // Batch tracking follows expiry tracking in the business-type defaults.
        batchTracked = expiryTracked;
        var (returnDays, discountDays) = BusinessTypes.ExpiryWindowsFor(businessType());
        ExpiryReturnDays = Days(returnDays);
        ExpiryDiscountDays = Days(discountDays);
        OnExpiry = ExpiryActions.Count > 0 ? ExpiryActions[0] : default;
    }
}
