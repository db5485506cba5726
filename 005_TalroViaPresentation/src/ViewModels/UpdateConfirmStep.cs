namespace TalroVia.Presentation.ViewModels;
/// <summary>One step described in the update confirmation dialog.</summary>
public sealed record UpdateConfirmStep(string Number, string Title, string Text);
