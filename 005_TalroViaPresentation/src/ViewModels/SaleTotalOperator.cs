namespace TalroVia.Presentation.ViewModels;

/// <summary>Which shape the total check takes, read once from the operator's text</summary>
/// <remarks>
/// Tokens stay English-literal on every port because the server evaluates the canonical text, so localising one
/// per port would make the same filter mean a different thing in each.
/// </remarks>
public enum SaleTotalOperator { AtLeast = 0, AtMost = 1, Between = 2 }
