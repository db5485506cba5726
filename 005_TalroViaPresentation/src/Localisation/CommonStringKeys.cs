namespace TalroVia.Presentation.Localisation;

public static class CommonStringKeys
{
    /// <summary>
    /// Shared keys used across screens, not tied to one page.
    /// </summary>
    public static readonly ResourceKey Required = ResourceKey.For("common.required");
    /// <summary>
    /// Caption for a control that copies a shown value.
    /// </summary>
    public static readonly ResourceKey CopyValue = ResourceKey.For("common.copy_value");

    // "Open the folder — the destination, not
    // the copy."
    /// <summary>The reveal control's caption: names the FOLDER, not the file inside it.</summary>
    public static readonly ResourceKey OpenFolder = ResourceKey.For("common.open_folder");

    /// <summary>The unsaved-changes gate. These keys belong to the shared room; the gate names the same three beats
    /// on every edited screen, so the surface and its host speak one vocabulary.</summary>
    public static readonly ResourceKey UnsavedChangesTitle = ResourceKey.For("common.unsaved_changes.title");
    /// <summary>
    /// The consequence line explains what discarding loses. Discard and Keep are the gate's two
    /// buttons.
    /// </summary>
    public static readonly ResourceKey UnsavedChangesConsequence = ResourceKey.For("common.unsaved_changes.consequence");
    public static readonly ResourceKey UnsavedChangesDiscard = ResourceKey.For("common.unsaved_changes.discard");
    public static readonly ResourceKey UnsavedChangesKeep = ResourceKey.For("common.unsaved_changes.keep");
}
