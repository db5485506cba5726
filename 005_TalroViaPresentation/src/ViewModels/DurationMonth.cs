using System.ComponentModel;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One month of a calendar (the date picker's, or one side of the duration picker): its heading, the weekday
/// headings, whether it may step back or forward, and the 42 day cells — six weeks of seven — its grid draws.
/// </summary>
/// <remarks>
/// The cells are made once and rewritten in place on every render, so a drawn grid follows the month without
/// being rebuilt.
/// </remarks>
public sealed class DurationMonth : INotifyPropertyChanged
{
    /// <summary>Six weeks of seven days: enough for any month after up to six leading blanks.</summary>
    public const int CellCount = 42;

    private readonly DayCell[] cells;
    private DateOnly first;
    private string title = string.Empty;
    private IReadOnlyList<string> weekdays = Array.Empty<string>();
    private bool canPrevious;
    private bool canNext;
    private string previousLabel = string.Empty;
    private string nextLabel = string.Empty;

    /// <param name="isLeft">Whether this month is the left-most shown, which carries the "previous" arrow.</param>
    /// <param name="isRight">Whether this month is the right-most shown, which carries the "next" arrow.</param>
    public DurationMonth(bool isLeft, bool isRight)
    {
        IsLeft = isLeft;
        IsRight = isRight;
        cells = new DayCell[CellCount];
        for (var index = 0; index < cells.Length; index++) cells[index] = new DayCell();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsLeft { get; }

    public bool IsRight { get; }

    public IReadOnlyList<DayCell> Cells => cells;

    /// <summary>The first day of the month shown.</summary>
    public DateOnly First => first;

    public string Title => title;

    /// <summary>The weekday headings, starting on the business's first day of the week.</summary>
    public IReadOnlyList<string> Weekdays => weekdays;

    /// <summary>Whether the "previous" arrow is shown: only on the left month, and only while an earlier month is allowed.</summary>
    public bool CanPrevious => IsLeft && canPrevious;

    /// <summary>Whether the "next" arrow is shown: only on the right month, and only while a later month is allowed.</summary>
    public bool CanNext => IsRight && canNext;

    public string PreviousLabel => previousLabel;

    public string NextLabel => nextLabel;

    /// <summary>Moves the month to <paramref name="firstDay"/> and rewrites its heading and arrows; the cells are rewritten by the owner.</summary>
    public void Update(DateOnly firstDay, string monthTitle, IReadOnlyList<string> weekdayHeadings, bool previousAllowed,
        bool nextAllowed, string previousName, string nextName)
    {
        Set(ref first, firstDay, nameof(First));
        Set(ref title, monthTitle ?? string.Empty, nameof(Title));
        Set(ref weekdays, weekdayHeadings ?? Array.Empty<string>(), nameof(Weekdays));
        Set(ref canPrevious, previousAllowed, nameof(CanPrevious));
        Set(ref canNext, nextAllowed, nameof(CanNext));
        Set(ref previousLabel, previousName ?? string.Empty, nameof(PreviousLabel));
        Set(ref nextLabel, nextName ?? string.Empty, nameof(NextLabel));
    }

    private bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
