namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The Administrator Setup FRAME's string keys — the page-chooser nav and the
/// page-independent controls (Save, Cancel, the unsaved prompt).
/// </summary>
public static class SetupStringKeys
{
    /// <summary><c>setup.shell.menu.business</c> — the Business page's nav entry.</summary>
    public static readonly ResourceKey MenuBusiness = ResourceKey.For("setup.shell.menu.business");

    /// <summary><c>setup.shell.menu.pos</c> — the POS page's nav entry.</summary>
    public static readonly ResourceKey MenuPointOfSale = ResourceKey.For("setup.shell.menu.pos");

    /// <summary><c>setup.shell.menu.returns</c> — the Returns page's nav entry.</summary>
    public static readonly ResourceKey MenuReturns = ResourceKey.For("setup.shell.menu.returns");

    /// <summary><c>setup.shell.menu.numbering</c> — the Numbering page's nav entry.</summary>
    public static readonly ResourceKey MenuNumbering = ResourceKey.For("setup.shell.menu.numbering");

    /// <summary><c>setup.shell.menu.hardware</c> — the Hardware page's nav entry.</summary>
    public static readonly ResourceKey MenuHardware = ResourceKey.For("setup.shell.menu.hardware");

    /// <summary><c>setup.shell.menu.backup</c> — the Backup page's nav entry.</summary>
    public static readonly ResourceKey MenuBackup = ResourceKey.For("setup.shell.menu.backup");

    /// <summary><c>setup.shell.menu.import_export</c> — the Import / export page's nav entry.</summary>
    public static readonly ResourceKey MenuImportExport = ResourceKey.For("setup.shell.menu.import_export");

    /// <summary><c>setup.shell.menu.licence</c> — the Licence page's nav entry.</summary>
    public static readonly ResourceKey MenuLicence = ResourceKey.For("setup.shell.menu.licence");

    /// <summary>The search slot's name beside the page list.</summary>
    public static readonly ResourceKey SearchSlotName = ResourceKey.For("setup.shell.search_slot");

    /// <summary>"Cancel" without the host's prefix.</summary>
    public static readonly ResourceKey FrameCancel = ResourceKey.For("setup.frame.cancel");

    /// <summary>"Save" without the host's prefix.</summary>
    public static readonly ResourceKey FrameSave = ResourceKey.For("setup.frame.save");

    /// <summary>The Escape key's symbol.</summary>
    public static readonly ResourceKey FrameKeyEscape = ResourceKey.For("setup.frame.key.escape");

    /// <summary>"Unsaved changes on 3 pages" head.</summary>
    public static readonly ResourceKey FrameUnsaved = ResourceKey.For("setup.frame.unsaved");

    /// <summary>Count-only unsaved line.</summary>
    public static readonly ResourceKey FrameUnsavedCount = ResourceKey.For("setup.frame.unsaved_count");

    /// <summary>Names which pages have unsaved changes.</summary>
    public static readonly ResourceKey FrameUnsavedNote = ResourceKey.For("setup.frame.unsaved_note");

    /// <summary>Leaving is blocked.</summary>
    public static readonly ResourceKey FrameLeaveBlocked = ResourceKey.For("setup.frame.leave_blocked");

    /// <summary>"Discard changes".</summary>
    public static readonly ResourceKey FrameDiscard = ResourceKey.For("setup.frame.discard");

    /// <summary>"Save and leave".</summary>
    public static readonly ResourceKey FrameSaveAndLeave = ResourceKey.For("setup.frame.save_and_leave");

    /// <summary>Save succeeded.</summary>
    public static readonly ResourceKey FrameSaved = ResourceKey.For("setup.frame.saved");

    /// <summary>Save partly failed.</summary>
    public static readonly ResourceKey FrameSavePartial = ResourceKey.For("setup.frame.save_partial");

    /// <summary>Save refused.</summary>
    public static readonly ResourceKey FrameSaveRefused = ResourceKey.For("setup.frame.save_refused");

    /// <summary>Shown in place of the window when loading failed.</summary>
    public static readonly ResourceKey FrameLoadFailed = ResourceKey.For("setup.frame.load_failed");

    /// <summary>"Setup sections" — the tab strip's group-box header.</summary>
    public static readonly ResourceKey FrameTabsName = ResourceKey.For("setup.frame.tabs_name");

    /// <summary>"Last changed by {who} on {date}".</summary>
    public static readonly ResourceKey FrameLastChangedBy = ResourceKey.For("setup.frame.last_changed.by");

    /// <summary>"Shipped default".</summary>
    public static readonly ResourceKey FrameProvenanceShipped = ResourceKey.For("setup.frame.provenance.shipped");

    /// <summary>"Changed on this computer".</summary>
    public static readonly ResourceKey FrameProvenanceChanged = ResourceKey.For("setup.frame.provenance.changed");

    /// <summary>"You changed this setting {when}".</summary>
    public static readonly ResourceKey RowChanged = ResourceKey.For("setup.frame.row.changed");

    /// <summary>"Reset to {value} on {date}".</summary>
    public static readonly ResourceKey RowReset = ResourceKey.For("setup.frame.row.reset");

    /// <summary>Names the reset's origin.</summary>
    public static readonly ResourceKey RowResetName = ResourceKey.For("setup.frame.row.reset_name");

    /// <summary>"this computer".</summary>
    public static readonly ResourceKey RowThisComputer = ResourceKey.For("setup.frame.row.this_computer");

    /// <summary>"(this computer)".</summary>
    public static readonly ResourceKey RowThisComputerHint = ResourceKey.For("setup.frame.row.this_computer_hint");

    /// <summary>The shared placeholder's heading.</summary>
    public static readonly ResourceKey Placeholder = ResourceKey.For("setup.frame.placeholder");

    /// <summary>The placeholder's text.</summary>
    public static readonly ResourceKey PlaceholderText = ResourceKey.For("setup.frame.placeholder_text");
}
