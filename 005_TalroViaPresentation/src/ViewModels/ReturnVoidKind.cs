namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// Two ports, two numberings until now and that was already the convention -- but 'Cancelled' as a kind name reads as
/// 'the void was cancelled', so this is the one place the question of what got removed gets answered.
/// </remarks>
public enum ReturnVoidKind { Voided = 1, Denied = 2, Declined = 3, Failed = 4 }
