namespace TalroVia.Core.Input;

/// <summary>
/// A number's text regrouped after the cursor moved into it: the same characters, with the
/// thousands separators a keystroke added or orphaned moved along with it.
/// </summary>
public readonly record struct RegroupedText(string Text, int Caret);
