/*
 * Holds the resource keys for the hardware settings screens and the hardware test strings as
 * static fields. Each field is built by ResourceKey.For from a dotted string, and ILocaliser.Text
 * and Plural take such a key. Callers can therefore name a string by its field instead of
 * repeating the dotted text. Blank lines split the fields into groups by area: the printer list,
 * the form fields, refusals, label printers, discovery, actions, connection routes and states,
 * Bluetooth, and the test strings. The class holds nothing except these readonly values.
 */
namespace TalroVia.Presentation.Localisation;

public static class HardwareStringKeys
{
    /// <summary>
    /// These static readonly fields are set once by the type initialiser, before any of them is
    /// first read, and cannot be reassigned afterwards. Every key in this class begins with
    /// hardware.settings. except two groups: the label-printer group, which sits directly under
    /// hardware., and the group under hardware.test.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("hardware.settings.title");
    public static readonly ResourceKey Intro = ResourceKey.For("hardware.settings.intro");
    public static readonly ResourceKey ConfiguredHeading = ResourceKey.For("hardware.settings.configured_heading");
    public static readonly ResourceKey NoneConfigured = ResourceKey.For("hardware.settings.none_configured");
    public static readonly ResourceKey DefaultMarker = ResourceKey.For("hardware.settings.default_marker");

    public static readonly ResourceKey NameLabel = ResourceKey.For("hardware.settings.name_label");
    public static readonly ResourceKey AddressLabel = ResourceKey.For("hardware.settings.address_label");
    public static readonly ResourceKey AddressHelp = ResourceKey.For("hardware.settings.address_help");
    public static readonly ResourceKey PaperLabel = ResourceKey.For("hardware.settings.paper_label");
    /// <summary>
    /// Each paper width has its own key rather than one key filled with a number. That way each
    /// width's wording is translated separately, and adding a width means adding a field here.
    /// </summary>
    public static readonly ResourceKey Paper58 = ResourceKey.For("hardware.settings.paper_58");
    public static readonly ResourceKey Paper80 = ResourceKey.For("hardware.settings.paper_80");
    /// <summary>
    /// ColumnsLabel has a matching refusal, RefusedColumns, in the next group. Keep the two
    /// together when renaming.
    /// </summary>
    public static readonly ResourceKey ColumnsLabel = ResourceKey.For("hardware.settings.columns_label");
    public static readonly ResourceKey DrawerLabel = ResourceKey.For("hardware.settings.drawer_label");
    public static readonly ResourceKey DefaultLabel = ResourceKey.For("hardware.settings.default_label");
    public static readonly ResourceKey Save = ResourceKey.For("hardware.settings.save");
    public static readonly ResourceKey Saved = ResourceKey.For("hardware.settings.saved");

    /// <summary>
    /// There is one key per refusal reason, so every new reason the screen can report needs its own
    /// field here and its own resource text.
    /// </summary>
    public static readonly ResourceKey RefusedName = ResourceKey.For("hardware.settings.refused_name");
    public static readonly ResourceKey RefusedAddress = ResourceKey.For("hardware.settings.refused_address");
    public static readonly ResourceKey RefusedNameTaken = ResourceKey.For("hardware.settings.refused_name_taken");
    public static readonly ResourceKey RefusedColumns = ResourceKey.For("hardware.settings.refused_columns");
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("hardware.settings.refused_permission");
    public static readonly ResourceKey SendQueued = ResourceKey.For("hardware.settings.send_queued");
    public static readonly ResourceKey SendQueuedResult = ResourceKey.For("hardware.settings.send_queued_result");

    /// <summary>
    /// Keys in this group sit directly under hardware. and join their words with hyphens, unlike
    /// the underscored hardware.settings. keys around them. New resource entries for them must copy
    /// these exact spellings.
    /// </summary>
    public static readonly ResourceKey LabelPrinter = ResourceKey.For("hardware.label-printer");
    public static readonly ResourceKey LabelPrinterHelp = ResourceKey.For("hardware.label-printer-help");
    public static readonly ResourceKey Language = ResourceKey.For("hardware.language");
    /// <summary>
    /// These three keys add a further segment to the Language key's text. So hardware.language is
    /// both a key in its own right and the prefix of LanguageEscPos, LanguageTspl and LanguageZpl.
    /// </summary>
    public static readonly ResourceKey LanguageEscPos = ResourceKey.For("hardware.language.escpos");
    public static readonly ResourceKey LanguageTspl = ResourceKey.For("hardware.language.tspl");
    public static readonly ResourceKey LanguageZpl = ResourceKey.For("hardware.language.zpl");
    /// <summary>
    /// Resolution has its own help text and its own refusal key. RefusedResolution lives in this
    /// group with the hyphenated spelling, not with the other Refused keys above.
    /// </summary>
    public static readonly ResourceKey Resolution = ResourceKey.For("hardware.resolution");
    public static readonly ResourceKey ResolutionHelp = ResourceKey.For("hardware.resolution-help");
    public static readonly ResourceKey RefusedResolution = ResourceKey.For("hardware.refused-resolution");

    /// <summary>
    /// The discovery strings keep the in-progress state (Looking) and the empty result
    /// (NothingFound) as separate keys, so each can be worded on its own.
    /// </summary>
    public static readonly ResourceKey FoundHeading = ResourceKey.For("hardware.settings.found_heading");
    public static readonly ResourceKey LookAgain = ResourceKey.For("hardware.settings.look_again");
    public static readonly ResourceKey Looking = ResourceKey.For("hardware.settings.looking");
    public static readonly ResourceKey NothingFound = ResourceKey.For("hardware.settings.nothing_found");
    public static readonly ResourceKey OtherWindows = ResourceKey.For("hardware.settings.other_windows");

    public static readonly ResourceKey SetUp = ResourceKey.For("hardware.settings.set_up");
    public static readonly ResourceKey Edit = ResourceKey.For("hardware.settings.edit");
    public static readonly ResourceKey AddNetwork = ResourceKey.For("hardware.settings.add_network");
    /// <summary>
    /// TestPrint is paired with two outcome keys, TestPrinted and TestFailed, and OpenDrawer is
    /// paired with DrawerOpened. Adding another outcome means adding another key rather than
    /// reusing one of these.
    /// </summary>
    public static readonly ResourceKey TestPrint = ResourceKey.For("hardware.settings.test_print");
    public static readonly ResourceKey TestPrinted = ResourceKey.For("hardware.settings.test_printed");
    public static readonly ResourceKey TestFailed = ResourceKey.For("hardware.settings.test_failed");
    public static readonly ResourceKey OpenDrawer = ResourceKey.For("hardware.settings.open_drawer");
    public static readonly ResourceKey DrawerTestReason = ResourceKey.For("hardware.settings.drawer_test_reason");
    public static readonly ResourceKey DrawerOpened = ResourceKey.For("hardware.settings.drawer_opened");

    public static readonly ResourceKey FormTitleNew = ResourceKey.For("hardware.settings.form_title_new");
    public static readonly ResourceKey FormTitleEdit = ResourceKey.For("hardware.settings.form_title_edit");
    public static readonly ResourceKey ConnectionLabel = ResourceKey.For("hardware.settings.connection_label");
    /// <summary>
    /// The Route keys are distinct from the Via keys below, even though both name USB and Windows.
    /// This lets the form's connection choice and a listed printer's description be worded
    /// differently.
    /// </summary>
    public static readonly ResourceKey RouteUsb = ResourceKey.For("hardware.settings.route_usb");
    public static readonly ResourceKey RouteWindows = ResourceKey.For("hardware.settings.route_windows");

    public static readonly ResourceKey ViaUsb = ResourceKey.For("hardware.settings.via_usb");
    public static readonly ResourceKey ViaWindows = ResourceKey.For("hardware.settings.via_windows");
    public static readonly ResourceKey ViaNetwork = ResourceKey.For("hardware.settings.via_network");
    public static readonly ResourceKey DescribedUsb = ResourceKey.For("hardware.settings.described_usb");
    /// <summary>
    /// The combined USB-and-Windows case has a single key rather than joining the two single
    /// descriptions in code. Word order is therefore left entirely to the translated text.
    /// </summary>
    public static readonly ResourceKey DescribedUsbAndWindows = ResourceKey.For("hardware.settings.described_usb_and_windows");
    public static readonly ResourceKey DescribedWindows = ResourceKey.For("hardware.settings.described_windows");
    /// <summary>
    /// Connection states are separate keys, not a formatted value. A printer's displayed state is
    /// chosen by picking one of these fields, and a new state needs a new field.
    /// </summary>
    public static readonly ResourceKey StateConnected = ResourceKey.For("hardware.settings.state_connected");
    public static readonly ResourceKey StateNotConnected = ResourceKey.For("hardware.settings.state_not_connected");
    public static readonly ResourceKey StateOtherPort = ResourceKey.For("hardware.settings.state_other_port");
    public static readonly ResourceKey StateAmbiguous = ResourceKey.For("hardware.settings.state_ambiguous");
    public static readonly ResourceKey StateInstalled = ResourceKey.For("hardware.settings.state_installed");
    public static readonly ResourceKey StateNotInstalled = ResourceKey.For("hardware.settings.state_not_installed");
    public static readonly ResourceKey StateNetwork = ResourceKey.For("hardware.settings.state_network");

    public static readonly ResourceKey ViaBluetooth = ResourceKey.For("hardware.settings.via_bluetooth");
    public static readonly ResourceKey DescribedBluetooth = ResourceKey.For("hardware.settings.described_bluetooth");
    public static readonly ResourceKey StatePaired = ResourceKey.For("hardware.settings.state_paired");
    public static readonly ResourceKey StateNotPaired = ResourceKey.For("hardware.settings.state_not_paired");
    public static readonly ResourceKey StateBluetoothOff = ResourceKey.For("hardware.settings.state_bluetooth_off");
    /// <summary>
    /// The field names here end in Hint, but the key strings do not:
    /// hardware.settings.bluetooth_off and hardware.settings.bluetooth_pair. Search the resources
    /// by the key string, not by the field name.
    /// </summary>
    public static readonly ResourceKey BluetoothOffHint = ResourceKey.For("hardware.settings.bluetooth_off");
    public static readonly ResourceKey BluetoothPairHint = ResourceKey.For("hardware.settings.bluetooth_pair");
    public static readonly ResourceKey BluetoothSettings = ResourceKey.For("hardware.settings.bluetooth_settings");
    public static readonly ResourceKey BluetoothSettingsFailed = ResourceKey.For("hardware.settings.bluetooth_settings_failed");
    /// <summary>
    /// ShowAdvanced and HideAdvanced are a pair meant for one toggle, so both need resource text in
    /// every language.
    /// </summary>
    public static readonly ResourceKey ShowAdvanced = ResourceKey.For("hardware.settings.show_advanced");
    public static readonly ResourceKey HideAdvanced = ResourceKey.For("hardware.settings.hide_advanced");
    public static readonly ResourceKey SavedTogether = ResourceKey.For("hardware.settings.saved_together");

    public static readonly ResourceKey Close = ResourceKey.For("hardware.settings.close");

    /// <summary>
    /// The test strings sit under hardware.test., outside the settings prefix used by most fields
    /// above.
    /// </summary>
    public static readonly ResourceKey TestTitle = ResourceKey.For("hardware.test.title");
    public static readonly ResourceKey TestPrinter = ResourceKey.For("hardware.test.printer");
    public static readonly ResourceKey TestRuler = ResourceKey.For("hardware.test.ruler");
    public static readonly ResourceKey TestBold = ResourceKey.For("hardware.test.bold");
    public static readonly ResourceKey TestTall = ResourceKey.For("hardware.test.tall");
    public static readonly ResourceKey TestCharacters = ResourceKey.For("hardware.test.characters");
    public static readonly ResourceKey TestCodes = ResourceKey.For("hardware.test.codes");
    public static readonly ResourceKey TestDone = ResourceKey.For("hardware.test.done");
}
