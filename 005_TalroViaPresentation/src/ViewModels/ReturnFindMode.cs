namespace TalroVia.Presentation.ViewModels;

/// <summary>What a find has to be taken as, decided once by the resolver rather than read off the text's shape on each side.</summary>
/// <remarks>
/// Everything is the code the key is on, so every result still comes back ready to return; Title is set because the
/// code has laid down.
/// </remarks>
public enum ReturnFindMode { Everything = 1, Code = 2, Title = 3 }
