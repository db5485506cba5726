/*
 * Error payload carrying a code, schema version and optional field.
 */
namespace TelmeZo.Contracts;

public sealed record ErrorResponse(
    string ErrorCode,
    int SchemaVersion)
{
    /// <summary>
    /// Init-only; stays null unless set in an object initializer.
    /// </summary>
    public string? Field { get; init; }
}
