namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// The screens that hand this answer to the shell read the one constant these resolve to; once a screen names a
/// token of its own, changing a message means grepping macOS.
/// </remarks>
public enum LaunchNoticeKind { Refusal = 1, Recovery = 2 }
