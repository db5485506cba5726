namespace TalroVia.Presentation.ViewModels;

/// <summary>One numbered choice in the <see cref="CompletionViewModel"/>
/// share flow. Names only - the bill and its items never reach the
/// presentation layer (they are expanded by the message port).</summary>
public sealed record CompletionSharePhoneViewModel(
    int Index,
    string Phone,
    string CustomerName,
    bool IsSelected);
