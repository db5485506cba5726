namespace TalroVia.Presentation.Features.StaffPay;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

/// <summary>A person as the listing tables show one: the coloured bubble with a letter in it, then the name, with what the name is not enough for under it.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class PersonCell : Border
{
	/// <summary>The person the cell names: drives the bubble letter and its colour, and the name under it.</summary>
	public static readonly StyledProperty<string?> PersonNameProperty =
		AvaloniaProperty.Register<PersonCell, string?>(nameof(PersonName));

	/// <summary>One short line under the name; hidden when empty.</summary>
	public static readonly StyledProperty<string?> SubTextProperty =
		AvaloniaProperty.Register<PersonCell, string?>(nameof(SubText));

	/// <summary>Set once the person has left: the name takes the muted look.</summary>
	public static readonly StyledProperty<bool> IsMutedProperty =
		AvaloniaProperty.Register<PersonCell, bool>(nameof(IsMuted));

	private readonly PersonAvatar avatar;
	private readonly TextBlock name = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
	private readonly TextBlock sub = new() { Classes = { "sl-sub" }, TextTrimming = TextTrimming.CharacterEllipsis };

	/// <summary>Lays the bubble with the name and sub-line filling what the bubble leaves.</summary>
	public PersonCell()
	{
		// The same side sizes both the bubble and the table's first column, so they stay matched.
		const double AvatarSide = 34;
		avatar = new PersonAvatar(AvatarSide);
		var texts = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children = { name, sub } };
		// The texts take the remaining width, letting the trimming ellipsis act once the name
		// outgrows the cell.
		StaffPayTable.SetColumnRatio(texts, 1);
		Child = new StaffPayTable(5, AvatarSide, avatar, texts);
	}

	/// <summary>The person the cell names.</summary>
	public string? PersonName
	{
		get => GetValue(PersonNameProperty);
		set => SetValue(PersonNameProperty, value);
	}

	/// <summary>The short line under the name.</summary>
	public string? SubText
	{
		get => GetValue(SubTextProperty);
		set => SetValue(SubTextProperty, value);
	}

	/// <summary>Whether the name reads muted.</summary>
	public bool IsMuted
	{
		get => GetValue(IsMutedProperty);
		set => SetValue(IsMutedProperty, value);
	}

	/// <summary>Styled by the theme as a plain border.</summary>
	protected override Type StyleKeyOverride => typeof(Border);

	/// <summary>Reflects a changed person, name or muting onto the parts the bubble and the texts are.</summary>
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		// The base call runs first so the styled property system finishes handling the change
		// before the parts are updated.
		base.OnPropertyChanged(change);
		if (change.Property == PersonNameProperty)
		{
			// One name feeds the bubble, the visible text and the tooltip; the tooltip shows the
			// whole name when it is cut off.
			avatar.PersonName = PersonName;
			name.Text = PersonName;
			ToolTip.SetTip(name, PersonName);
		}
		else if (change.Property == SubTextProperty)
		{
			sub.Text = SubText;
			// An empty or null sub-line is hidden, so a name with nothing under it is not pushed
			// up by a blank line.
			sub.IsVisible = !string.IsNullOrEmpty(SubText);
		}
		else if (change.Property == IsMutedProperty)
			name.Classes.Set("muted", IsMuted);
	}
}
