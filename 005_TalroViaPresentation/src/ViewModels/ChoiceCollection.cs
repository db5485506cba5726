using System.Collections.ObjectModel;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The fixed options of a picker, built once from the caller's list; a copy, so the caller's later changes
/// to its own list do not reach the picker.
/// </summary>
public sealed class ChoiceCollection<T> : ReadOnlyCollection<T>
{
    public ChoiceCollection(IEnumerable<T> options)
        : base(options is null ? throw new ArgumentNullException(nameof(options)) : [.. options])
    {
    }
}
