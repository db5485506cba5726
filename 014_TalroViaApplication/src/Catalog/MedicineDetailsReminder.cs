using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

public static class MedicineDetailsReminder
{
    /// <returns>The fields the editor should remind the operator to fill: each of the four
    /// details left blank, for a medicine only. <see cref="MedicineField.None"/>
    /// for every non-medicine.</returns>
    public static MedicineField MissingFor(bool isMedicine, string? genericName, string? strength, string? dosageForm, string? storageConditions)
    {
        // A non-medicine never gets a reminder, even when all four details are blank.
        if (!isMedicine)
        {
            return MedicineField.None;
        }

        // Each blank detail adds its own flag. Null, empty and whitespace-only all count as blank.
        // For example, a blank strength and blank storage give Strength | StorageConditions.
        var missing = MedicineField.None;
        if (string.IsNullOrWhiteSpace(genericName)) missing |= MedicineField.GenericName;
        if (string.IsNullOrWhiteSpace(strength)) missing |= MedicineField.Strength;
        if (string.IsNullOrWhiteSpace(dosageForm)) missing |= MedicineField.DosageForm;
        if (string.IsNullOrWhiteSpace(storageConditions)) missing |= MedicineField.StorageConditions;
        return missing;
    }
}
