namespace TalroVia.Presentation.Localisation;

/// <summary>Every string key for the modal host.</summary>
public static class ModalStringKeys
{
    /// <summary>The close (X) chrome's accessible name.</summary>
    public static readonly ResourceKey Close = ResourceKey.For("modal.close");
}
