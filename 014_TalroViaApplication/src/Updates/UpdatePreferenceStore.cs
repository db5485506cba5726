/*
 * Stores update preferences. Update takes a change function rather than a value, so the new values
 * are computed from the ones the store holds.
 */
namespace TalroVia.Application.Updates;

public enum SetUpdateAutoCheckVerdict
{
    Changed = 1,
    Same = 2,
    NotSaved = 3
}

public interface IUpdatePreferenceStore
{
    UpdatePreferenceValues Read();

    UpdatePreferenceValues Update(
        Func<UpdatePreferenceValues, UpdatePreferenceValues> change);
}
