/*
 * Holds immutable find-and-replace view data: a five-string correction row, and event arguments
 * carrying a fixed query string.
 */
namespace TalroVia.Presentation.ViewModels;

public sealed record FindCorrectionRow(
    string Query,
    string Before,
    string Corrected,
    string After,
    string CountText);

public sealed class FindProductRequestedEventArgs(string query) : EventArgs
{
    public string Query { get; } = query;
}
