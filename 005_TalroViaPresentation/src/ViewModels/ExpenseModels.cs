using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Raised once an expense entry is saved.</summary>
[EditionFeature(Feature.Expenses)]
public sealed record ExpenseSaved(string Number, Money Amount, string AccountName);

/// <summary>Raised when an expense entry is voided.</summary>
[EditionFeature(Feature.Expenses)]
public sealed record ExpenseVoided(string Number, Money Amount, string AccountName);

/// <summary>A plain row: every column the list shows, with the voided state as data.</summary>
[EditionFeature(Feature.Expenses)]
public sealed record ExpenseListRowViewModel(
    Guid Uid,
    string Number,
    string When,
    string Category,
    string Note,
    string Account,
    string By,
    string Amount,
    bool IsVoided,
    string VoidedText)
{
    /// <summary>Extra text for the row; empty when there is none.</summary>
    public string CountedTwice { get; init; } = string.Empty;

    /// <summary>True when <see cref="CountedTwice"/> holds text.</summary>
    public bool HasCountedTwice => CountedTwice.Length > 0;

    /// <summary>True when the entry carries a note.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>True when <see cref="VoidedText"/> holds text.</summary>
    public bool HasVoidedText => VoidedText.Length > 0;
}

/// <summary>The paper a single entry prints to.</summary>
[EditionFeature(Feature.Expenses)]
public sealed record ExpensePayslip(
    string Number,
    string Name,
    DateOnly From,
    DateOnly To,
    DateTimeOffset At,
    Money Net,
    Guid Uid = default);

/// <summary>A printable set of entries with their count and total.</summary>
[EditionFeature(Feature.Expenses)]
public sealed record ExpensePayslips(IReadOnlyList<ExpensePayslip> Rows, int Count, Money Total);
