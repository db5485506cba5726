namespace TalroVia.Presentation.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalroVia.Presentation.Views;

/// <summary>
/// One row of a <see cref="MultiPickerViewModel"/>.
/// <para>
/// A reference rather than the record's value, so a row's option can be swapped in place:
/// <see cref="Adopt"/> takes the new option and tells the views that its texts changed.
/// </para>
/// </summary>
public sealed class MultiPickerRow : INotifyPropertyChanged
{
	private PickerOption option;
	private bool isChosen;
	private bool isHighlighted;

	/// <summary>What this row stands for.</summary>
	public MultiPickerRow(PickerOption option)
	{
    // A row always has an option, so Title and the other passthroughs never need a null check.
    ArgumentNullException.ThrowIfNull(option);
		this.option = option;
	}

  /// <inheritdoc/>
  public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>The catalogue's own record.</summary>
	public PickerOption Option => option;

	/// <summary>This row's primary text.</summary>
	public string Title => option.Title;

	/// <summary>The detail.</summary>
	public string? Detail => option.Detail;

	/// <summary>Whether there is a detail.</summary>
	public bool HasDetail => option.HasDetail;

	/// <summary>The trailing text.</summary>
	public string? Trailing => option.Trailing;

	/// <summary>Whether there is a trailing text.</summary>
	public bool HasTrailing => option.HasTrailing;

	/// <summary>Whether chosen.</summary>
	public bool IsChosen
	{
		get => isChosen;
		set => Set(ref isChosen, value);
	}

	/// <summary>Whether highlighted.</summary>
	public bool IsHighlighted
	{
		get => isHighlighted;
		set => Set(ref isHighlighted, value);
	}

	/// <summary>
	/// Takes a replacement option for this row; when it differs, every text property is announced as changed.
	/// </summary>
	internal void Adopt(PickerOption replacement)
	{
		// Equality is the option's own Equals, so for a record an equal replacement with a
		// different reference is skipped and raises nothing.
		if (Equals(option, replacement))
		{
			return;
		}

		// Option itself is not announced; only the texts the views bind to are. IsChosen and
		// IsHighlighted survive the swap.
		option = replacement;
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasDetail)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Trailing)));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasTrailing)));
	}

	private void Set(ref bool field, bool value, [CallerMemberName] string? name = null)
	{
		// Setting the same value raises nothing, so bindings writing back an unchanged value do
		// not loop.
		if (field == value)
		{
			return;
		}

		field = value;
    // The name comes from CallerMemberName, so Set must be called straight from the property's
    // setter for the notice to name that property.
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
