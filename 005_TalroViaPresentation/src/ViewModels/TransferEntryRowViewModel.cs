/*
 * Immutable record holding a transfer row's ready-formatted text values and a decrease flag.
 */
namespace TalroVia.Presentation.ViewModels;

public sealed record TransferEntryRowViewModel(
    string Account,
    string Caption,
    string Before,
    string Change,
    string After,
    bool IsDecrease);
