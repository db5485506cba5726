/*
 * Holds a form's submit-attempt flag and form-level error key, raising change notifications
 * through SetProperty; Reset returns both to their starting values.
 */
namespace TalroVia.Presentation.ViewModels.Validation;

public sealed class FormValidationState : ViewModelBase
{
    private bool _hasAttemptedSubmit;
    private string? _formErrorKey;

    public bool HasAttemptedSubmit { get => _hasAttemptedSubmit; private set => SetProperty(ref _hasAttemptedSubmit, value); }
    public string? FormErrorKey { get => _formErrorKey; private set => SetProperty(ref _formErrorKey, value); }

    /// <summary>
    /// Setting the flag only ever makes it true here; only Reset clears it.
    /// </summary>
    public void RecordSubmissionAttempt() => HasAttemptedSubmit = true;

    public void SetFormError(string? errorKey) => FormErrorKey = errorKey;

    public void ClearFormError() => FormErrorKey = null;

    public void Reset()
    {
        HasAttemptedSubmit = false;
        FormErrorKey = null;
    }
}
