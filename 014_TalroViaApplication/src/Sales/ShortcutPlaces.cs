namespace TalroVia.Application.Sales;

/// <summary>
/// Whether two bindings' places can be reached at once, so that the two may not share a chord.
/// </summary>
public static class ShortcutPlaces
{
	public static bool Overlap(ShortcutScope first, string? firstScreen, ShortcutScope second, string? secondScreen)
	{
		// A binding that is live everywhere overlaps with anything.
		if (first is ShortcutScope.Everywhere or ShortcutScope.Window
			|| second is ShortcutScope.Everywhere or ShortcutScope.Window)
		{
			return true;
		}

		if (first != second)
		{
			// A dialog stands over the counter, so the two share the keyboard.
			return (first == ShortcutScope.Counter && second == ShortcutScope.Dialog)
				|| (first == ShortcutScope.Dialog && second == ShortcutScope.Counter);
		}

		// Two counter bindings always overlap, whatever screen each names.
		if (first == ShortcutScope.Counter)
		{
			return true;
		}

		// The same kind of place: only two differently named screens are apart.
		return firstScreen is null
			|| secondScreen is null
			|| string.Equals(firstScreen, secondScreen, StringComparison.Ordinal);
	}
}
