namespace TalroVia.Presentation.Localisation;

/// <summary>Every string key for the modal host <{ PDR-060 }> <{ UI-010 }>.</summary>
public static class ModalStringKeys
{
    /// <summary>The close (X) chrome's accessible name.</summary>
    public static readonly ResourceKey Close = ResourceKey.For("modal.close");
}
