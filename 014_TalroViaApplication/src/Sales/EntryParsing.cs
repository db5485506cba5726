namespace TalroVia.Application.Sales {
/// <summary>
/// Multiplier is 1 whenever HasMultiplier is false, so callers can multiply unconditionally.
/// </summary>
public readonly record struct ParsedEntry(decimal Multiplier, string Code, bool HasMultiplier);
public static class EntryText {
public const char MultiplierKey = '*';
public const decimal MaximumMultiplier = 100000m;
public static ParsedEntry Parse(string text) {
var value = (text ?? string.Empty).Trim();
if (value.Length == 0) { return new ParsedEntry(1m, string.Empty, HasMultiplier: false); }
var operatorAt = value.IndexOf(MultiplierKey, StringComparison.Ordinal);
// An operator at position 0 has no count before it, so the whole text, operator included, is
// treated as the code.
if (operatorAt <= 0) { return new ParsedEntry(1m, value, HasMultiplier: false); }
// Everything after the FIRST operator is the code — including any later
// operator, which then reaches the code and refuses the field. Refusing it
// HERE with a different explanation ("not a count prefix") would hide that
// the operator corrupted the entry. پ.VIEW: exactly one operator is honoured.
var leftOfOperator = value.Substring(0, operatorAt).Trim();
var after = value.Substring(operatorAt + 1).Trim();
// Only ASCII digits and at most one point pass, so "2.5*X" counts as a prefix but "-2*X", "1,5*X"
// or "1.2.3*X" leave the entry whole.
if (!IsAllDigitsOrDecimalPoint(leftOfOperator)) { return new ParsedEntry(1m, value, HasMultiplier: false); }
// Invariant culture keeps the point as the decimal separator on every till; zero, negative or
// above 100000 falls back to the unsplit text.
if (!decimal.TryParse(leftOfOperator, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var multiplier) || multiplier <= 0m || multiplier > MaximumMultiplier) {
return new ParsedEntry(1m, value, HasMultiplier: false); }
return new ParsedEntry(multiplier, after, HasMultiplier: true);
}
/// <summary>
/// True for "3*" on its own, a count typed while the code is still to come.
/// </summary>
public static bool IsMultiplierOnly(in ParsedEntry parsed) { return parsed.HasMultiplier && parsed.Code.Length == 0; }

public static bool IsPreviewable(string text) => Catalog.ProductSearchModes.IsPreviewable(Parse(text).Code);

static bool IsAllDigitsOrDecimalPoint(string value) {
if (value.Length == 0) { return false; }
var points = 0;
foreach (var character in value) {
if (character == '.') { points++; }
else if (!char.IsAsciiDigit(character)) { return false; }
}
return points <= 1;
}
}
}
