/*
 * Holds the Variants page's localisation keys. Each text has one static readonly ResourceKey,
 * built once by ResourceKey.For from a dotted string under the variants prefix when the class is
 * first initialised. The fields are grouped as page-wide keys, an attributes column and a units
 * column, but those groups exist only as comments. Labels then maps short underscore tokens to a
 * subset of the same fields, so a text can be reached by token string as well as by field. Static
 * initialisers run in declaration order, so Labels must come after every field it reads.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>The string keys the Variants page reads.</summary>
[EditionFeature(Feature.VariantsCatalogue)]
public static class VariantsPageStringKeys
{
    /// <summary>
    /// The field name is only the C# handle, and the string passed to ResourceKey.For is the
    /// resource name. The two need not match in wording, as ChipsName and FieldUnitCodeAdding
    /// further down show. SegmentName is also reachable through Labels under the token
    /// "segment_name".
    /// </summary>
    public static readonly ResourceKey SegmentName              = ResourceKey.For("variants.segment.name");
    public static readonly ResourceKey SegmentAttributes        = ResourceKey.For("variants.segment.attributes");
    public static readonly ResourceKey SegmentUnits             = ResourceKey.For("variants.segment.units");
    /// <summary>
    /// HintAttributes and HintUnits have no entry in Labels, so a caller can reach them only
    /// through these fields and not by token.
    /// </summary>
    public static readonly ResourceKey HintAttributes           = ResourceKey.For("variants.hint.attributes");
    public static readonly ResourceKey HintUnits                = ResourceKey.For("variants.hint.units");
    /// <summary>
    /// Failed, Refused, ActionFailed and NotPermitted are four separate strings, each translatable
    /// on its own, and none of them is in Labels.
    /// </summary>
    public static readonly ResourceKey Failed                   = ResourceKey.For("variants.failed");
    public static readonly ResourceKey Refused                  = ResourceKey.For("variants.refused");
    public static readonly ResourceKey ActionFailed             = ResourceKey.For("variants.action_failed");
    public static readonly ResourceKey NotPermitted             = ResourceKey.For("variants.not_permitted");
    /// <summary>
    /// Archived ("variants.archived") and Archive ("variants.archive") differ by one letter. Only
    /// Archive has a Labels token, "archive", so Labels["archived"] finds no entry and throws
    /// KeyNotFoundException.
    /// </summary>
    public static readonly ResourceKey Archived                 = ResourceKey.For("variants.archived");
    /// <summary>
    /// Restore and Archive are page-level keys. The units panel has its own PanelRestore and
    /// PanelArchive, and the attributes column has AttributeArchive, each with a separate string so
    /// each can be translated differently.
    /// </summary>
    public static readonly ResourceKey Restore                  = ResourceKey.For("variants.restore");
    public static readonly ResourceKey Archive                  = ResourceKey.For("variants.archive");

    // ---- The attributes column -------------------------

    public static readonly ResourceKey AttributeAdd             = ResourceKey.For("variants.attribute.add");
    /// <summary>
    /// AttributeListTitle and AttributeListName have tokens in Labels, but AttributeListCaption,
    /// declared between them, does not.
    /// </summary>
    public static readonly ResourceKey AttributeListTitle       = ResourceKey.For("variants.attribute.list_title");
    public static readonly ResourceKey AttributeListCaption     = ResourceKey.For("variants.attribute.list_caption");
    public static readonly ResourceKey AttributeListName        = ResourceKey.For("variants.attribute.list_name");
    /// <summary>
    /// The three row keys and AttributeUsed and AttributeUnused can be reached only as fields,
    /// because Labels holds no token for any of them.
    /// </summary>
    public static readonly ResourceKey AttributeRowLine         = ResourceKey.For("variants.attribute.row_line");
    public static readonly ResourceKey AttributeRowValues       = ResourceKey.For("variants.attribute.row_values");
    public static readonly ResourceKey AttributeRowOptions      = ResourceKey.For("variants.attribute.row_options");
    public static readonly ResourceKey AttributeUsed            = ResourceKey.For("variants.attribute.used");
    public static readonly ResourceKey AttributeUnused          = ResourceKey.For("variants.attribute.unused");
    /// <summary>
    /// ColumnUsedBy ("variants.column.used_by") and the units column's ColumnUnitUsedBy
    /// ("variants.column.unit_used_by") are two separate strings with two separate tokens,
    /// "column_used_by" and "column_unit_used_by".
    /// </summary>
    public static readonly ResourceKey ColumnValue              = ResourceKey.For("variants.column.value");
    public static readonly ResourceKey ColumnCode               = ResourceKey.For("variants.column.code");
    public static readonly ResourceKey ColumnUsedBy             = ResourceKey.For("variants.column.used_by");
    /// <summary>
    /// UsedOptions, NotUsedYet and ValuesEmpty use the variants.value group although they are
    /// declared beside the column keys, and none of the three has a Labels token.
    /// </summary>
    public static readonly ResourceKey UsedOptions              = ResourceKey.For("variants.value.used_options");
    public static readonly ResourceKey NotUsedYet               = ResourceKey.For("variants.value.not_used_yet");
    public static readonly ResourceKey ValuesEmpty              = ResourceKey.For("variants.value.empty");
    /// <summary>
    /// The new-value keys come in pairs: NewValueName with NewValuePlaceholder, NewValueCode with
    /// NewCodePlaceholder, and NewValueLabelCode with NewLabelCodePlaceholder. All six have Labels
    /// tokens, but a token is not always the key's suffix; for example, "new_value_name" maps to
    /// "variants.value.new_name".
    /// </summary>
    public static readonly ResourceKey NewValueName             = ResourceKey.For("variants.value.new_name");
    public static readonly ResourceKey NewValuePlaceholder      = ResourceKey.For("variants.value.new_placeholder");
    public static readonly ResourceKey NewValueCode             = ResourceKey.For("variants.value.new_code");
    public static readonly ResourceKey NewCodePlaceholder       = ResourceKey.For("variants.value.new_code_placeholder");
    public static readonly ResourceKey NewValueLabelCode        = ResourceKey.For("variants.value.new_label_code");
    public static readonly ResourceKey NewLabelCodePlaceholder  = ResourceKey.For("variants.value.new_label_code_placeholder");
    /// <summary>
    /// ColumnLabelCode uses variants.column while its neighbours use variants.value. The group
    /// comes from the string passed here, not from where the field is declared.
    /// </summary>
    public static readonly ResourceKey ColumnLabelCode          = ResourceKey.For("variants.column.label_code");
    public static readonly ResourceKey NewCodeHint              = ResourceKey.For("variants.value.new_code_hint");
    public static readonly ResourceKey ValueAdd                 = ResourceKey.For("variants.value.add");
    /// <summary>
    /// Cancel and Close use the bare variants prefix with no group segment, and both are in Labels
    /// as "cancel" and "close".
    /// </summary>
    public static readonly ResourceKey Cancel                   = ResourceKey.For("variants.cancel");
    public static readonly ResourceKey Close                    = ResourceKey.For("variants.close");
    public static readonly ResourceKey KeyEnter                 = ResourceKey.For("variants.key.enter");
    /// <summary>
    /// ShowArchivedValues is looked up by the token "show_archived_values", but its string is
    /// "variants.value.show_archived". ShowArchivedUnits uses "variants.unit.show_archived", so
    /// only the group segment keeps the two strings apart.
    /// </summary>
    public static readonly ResourceKey ShowArchivedValues       = ResourceKey.For("variants.value.show_archived");
    public static readonly ResourceKey AttributeArchive         = ResourceKey.For("variants.attribute.archive");
    /// <summary>
    /// SkuBefore and SkuAfter have Labels tokens ("sku_before", "sku_after"), while SkuNone and
    /// SkuParent below them do not.
    /// </summary>
    public static readonly ResourceKey SkuBefore                = ResourceKey.For("variants.sku.before");
    public static readonly ResourceKey SkuAfter                 = ResourceKey.For("variants.sku.after");
    public static readonly ResourceKey SkuNone                  = ResourceKey.For("variants.sku.none");
    public static readonly ResourceKey SkuParent                = ResourceKey.For("variants.sku.parent");
    /// <summary>
    /// NotePolicy is in Labels as "note_policy", and its string sits in its own variants.note
    /// group.
    /// </summary>
    public static readonly ResourceKey NotePolicy               = ResourceKey.For("variants.note.policy");
    /// <summary>
    /// The three empty-state keys use the variants.empty group, which keeps them separate from
    /// ValuesEmpty ("variants.value.empty") and UnitEmpty ("variants.unit.empty"). All three have
    /// tokens.
    /// </summary>
    public static readonly ResourceKey EmptyHeading             = ResourceKey.For("variants.empty.heading");
    public static readonly ResourceKey EmptyText                = ResourceKey.For("variants.empty.text");
    public static readonly ResourceKey EmptyNote                = ResourceKey.For("variants.empty.note");
    /// <summary>
    /// None of the five starter keys, StarterSize through StarterName, has a Labels entry, so they
    /// are reachable only as fields.
    /// </summary>
    public static readonly ResourceKey StarterSize              = ResourceKey.For("variants.starter.size");
    public static readonly ResourceKey StarterColour            = ResourceKey.For("variants.starter.colour");
    public static readonly ResourceKey StarterPack              = ResourceKey.For("variants.starter.pack");
    public static readonly ResourceKey StarterMaterial          = ResourceKey.For("variants.starter.material");
    public static readonly ResourceKey StarterName              = ResourceKey.For("variants.starter.name");
    /// <summary>
    /// Each dialog key, from DialogTitle through DialogSave, has a Labels token that matches its
    /// field name written in lower case with underscores; for example, FieldAttributeCodeHint maps
    /// to "field_attribute_code_hint".
    /// </summary>
    public static readonly ResourceKey DialogTitle              = ResourceKey.For("variants.dialog.title");
    public static readonly ResourceKey DialogSubtitle           = ResourceKey.For("variants.dialog.subtitle");
    public static readonly ResourceKey FieldAttributeName       = ResourceKey.For("variants.field.attribute_name");
    public static readonly ResourceKey FieldAttributeCode       = ResourceKey.For("variants.field.attribute_code");
    public static readonly ResourceKey FieldAttributeCodeHint   = ResourceKey.For("variants.field.attribute_code_hint");
    public static readonly ResourceKey DialogSave               = ResourceKey.For("variants.dialog.save");
    /// <summary>
    /// No error key in this file appears in Labels, so error texts are reached through these fields
    /// only. ErrorCodeTaken, ErrorLabelCodeTaken and ErrorUnitCodeTaken further down are three
    /// distinct strings.
    /// </summary>
    public static readonly ResourceKey ErrorCodeTaken           = ResourceKey.For("variants.error.code_taken");
    public static readonly ResourceKey ErrorLabelCodeTaken      = ResourceKey.For("variants.error.label_code_taken");
    public static readonly ResourceKey ErrorLabelCodeUsed       = ResourceKey.For("variants.error.label_code_used");
    public static readonly ResourceKey ErrorLabelCodeInvalid    = ResourceKey.For("variants.error.label_code_invalid");
    public static readonly ResourceKey ErrorCodeUsed            = ResourceKey.For("variants.error.code_used");

    // ---- The units column ------------------------------

    public static readonly ResourceKey UnitNew                  = ResourceKey.For("variants.unit.new");
    /// <summary>
    /// UnitFind, UnitFindName and UnitFindClear, like UnitNew above them, have tokens equal to the
    /// text after "variants." with the dot turned into an underscore, so "variants.unit.find_name"
    /// gives "unit_find_name". That pattern does not hold for every entry, as
    /// "show_archived_values" shows.
    /// </summary>
    public static readonly ResourceKey UnitFind                 = ResourceKey.For("variants.unit.find");
    public static readonly ResourceKey UnitFindName             = ResourceKey.For("variants.unit.find_name");
    public static readonly ResourceKey UnitFindClear            = ResourceKey.For("variants.unit.find_clear");
    /// <summary>
    /// ChipsName's token is "chips_name" while its string is "variants.unit.chips", so the token
    /// cannot be derived from the string. ChipAll has no token.
    /// </summary>
    public static readonly ResourceKey ChipsName                = ResourceKey.For("variants.unit.chips");
    public static readonly ResourceKey ChipAll                  = ResourceKey.For("variants.unit.chip_all");
    public static readonly ResourceKey UnitOrderNote            = ResourceKey.For("variants.unit.order_note");
    /// <summary>
    /// All five unit column keys have tokens. ColumnUnitUsedBy's token, "column_unit_used_by", is
    /// distinct from the attributes column's "column_used_by".
    /// </summary>
    public static readonly ResourceKey ColumnUnit               = ResourceKey.For("variants.column.unit");
    public static readonly ResourceKey ColumnShort              = ResourceKey.For("variants.column.short");
    public static readonly ResourceKey ColumnClass              = ResourceKey.For("variants.column.class");
    public static readonly ResourceKey ColumnQuantities         = ResourceKey.For("variants.column.quantities");
    public static readonly ResourceKey ColumnUnitUsedBy         = ResourceKey.For("variants.column.unit_used_by");
    /// <summary>
    /// The three class keys have no Labels tokens, but FieldClass and FieldClassHint further down
    /// do.
    /// </summary>
    public static readonly ResourceKey ClassCountable           = ResourceKey.For("variants.class.countable");
    public static readonly ResourceKey ClassMeasurable          = ResourceKey.For("variants.class.measurable");
    public static readonly ResourceKey ClassTimeBased           = ResourceKey.For("variants.class.time_based");
    /// <summary>
    /// QuantityWhole and QuantityPlaces use variants.unit, while CounterQuantityWhole and
    /// CounterQuantityPlaces below use variants.counter. They share suffixes but are four separate
    /// resources, none of them in Labels.
    /// </summary>
    public static readonly ResourceKey QuantityWhole            = ResourceKey.For("variants.unit.quantity_whole");
    public static readonly ResourceKey QuantityPlaces           = ResourceKey.For("variants.unit.quantity_places");
    public static readonly ResourceKey UnitYours                = ResourceKey.For("variants.unit.yours");
    public static readonly ResourceKey UnitFootnote             = ResourceKey.For("variants.unit.footnote");
    /// <summary>
    /// ShowArchivedUnits has the token "show_archived_units", which differs from its string
    /// "variants.unit.show_archived".
    /// </summary>
    public static readonly ResourceKey ShowArchivedUnits        = ResourceKey.For("variants.unit.show_archived");
    public static readonly ResourceKey UnitEmpty                = ResourceKey.For("variants.unit.empty");
    public static readonly ResourceKey UnitEmptySearch          = ResourceKey.For("variants.unit.empty_search");
    /// <summary>
    /// PanelNewTitle and PanelEditTitle have no tokens, while PanelSubtitle does
    /// ("panel_subtitle").
    /// </summary>
    public static readonly ResourceKey PanelNewTitle            = ResourceKey.For("variants.panel.new_title");
    public static readonly ResourceKey PanelEditTitle           = ResourceKey.For("variants.panel.edit_title");
    public static readonly ResourceKey PanelSubtitle            = ResourceKey.For("variants.panel.subtitle");
    public static readonly ResourceKey FieldUnitName            = ResourceKey.For("variants.field.unit_name");
    public static readonly ResourceKey FieldShort               = ResourceKey.For("variants.field.short");
    public static readonly ResourceKey FieldShortHint           = ResourceKey.For("variants.field.short_hint");
    /// <summary>
    /// FieldUnitCode, FieldUnitCodeAdding and FieldUnitCodeLocked are three distinct strings. The
    /// second ends in "unit_code_new", not "unit_code_adding", and only FieldUnitCode has a Labels
    /// token.
    /// </summary>
    public static readonly ResourceKey FieldUnitCode            = ResourceKey.For("variants.field.unit_code");
    public static readonly ResourceKey FieldUnitCodeAdding      = ResourceKey.For("variants.field.unit_code_new");
    public static readonly ResourceKey FieldUnitCodeLocked      = ResourceKey.For("variants.field.unit_code_locked");
    public static readonly ResourceKey FieldClass               = ResourceKey.For("variants.field.class");
    public static readonly ResourceKey FieldClassHint           = ResourceKey.For("variants.field.class_hint");
    /// <summary>
    /// In Labels, the tokens "field_class_hint" and "field_decimals_hint" come after
    /// "field_decimals" rather than next to their fields. Entry order in the initialiser makes no
    /// difference to lookup.
    /// </summary>
    public static readonly ResourceKey FieldDecimals            = ResourceKey.For("variants.field.decimals");
    public static readonly ResourceKey FieldDecimalsHint        = ResourceKey.For("variants.field.decimals_hint");
    /// <summary>
    /// LockShipped and LockInUse are separate strings from ErrorShippedLocked and ErrorInUseLocked
    /// below, and none of the four has a token.
    /// </summary>
    public static readonly ResourceKey LockShipped              = ResourceKey.For("variants.lock.shipped");
    public static readonly ResourceKey LockInUse                = ResourceKey.For("variants.lock.in_use");
    /// <summary>
    /// Of the counter keys, only CounterTitle, CounterQuantity and CounterReceipt have Labels
    /// tokens; the other seven are reachable only as fields.
    /// </summary>
    public static readonly ResourceKey CounterTitle             = ResourceKey.For("variants.counter.title");
    public static readonly ResourceKey CounterAdding            = ResourceKey.For("variants.counter.adding");
    public static readonly ResourceKey CounterAddsOne           = ResourceKey.For("variants.counter.adds_one");
    public static readonly ResourceKey CounterAsks              = ResourceKey.For("variants.counter.asks");
    public static readonly ResourceKey CounterQuantity          = ResourceKey.For("variants.counter.quantity");
    public static readonly ResourceKey CounterQuantityWhole     = ResourceKey.For("variants.counter.quantity_whole");
    public static readonly ResourceKey CounterQuantityPlaces    = ResourceKey.For("variants.counter.quantity_places");
    public static readonly ResourceKey CounterReceipt           = ResourceKey.For("variants.counter.receipt");
    public static readonly ResourceKey CounterReceiptExample    = ResourceKey.For("variants.counter.receipt_example");
    public static readonly ResourceKey CounterUnnamed           = ResourceKey.For("variants.counter.unnamed");
    /// <summary>
    /// PanelSave, PanelSaveAnother, PanelArchive and PanelRestore all have tokens named after their
    /// fields, such as "panel_save_another".
    /// </summary>
    public static readonly ResourceKey PanelSave                = ResourceKey.For("variants.panel.save");
    public static readonly ResourceKey PanelSaveAnother         = ResourceKey.For("variants.panel.save_another");
    public static readonly ResourceKey PanelArchive             = ResourceKey.For("variants.panel.archive");
    public static readonly ResourceKey PanelRestore             = ResourceKey.For("variants.panel.restore");
    /// <summary>
    /// No toast key in this file has a token. ToastUnitArchived and ToastUnitRestored are separate
    /// strings from ToastArchived and ToastRestored declared further down.
    /// </summary>
    public static readonly ResourceKey ToastUnitSaved           = ResourceKey.For("variants.toast.unit_saved");
    public static readonly ResourceKey ToastUnitArchived        = ResourceKey.For("variants.toast.unit_archived");
    public static readonly ResourceKey ToastUnitRestored        = ResourceKey.For("variants.toast.unit_restored");
    public static readonly ResourceKey ErrorUnitName            = ResourceKey.For("variants.error.unit_name");
    public static readonly ResourceKey ErrorUnitCodeInvalid     = ResourceKey.For("variants.error.unit_code_invalid");
    public static readonly ResourceKey ErrorUnitCodeTaken       = ResourceKey.For("variants.error.unit_code_taken");
    public static readonly ResourceKey ErrorDecimals            = ResourceKey.For("variants.error.decimals");
    /// <summary>
    /// ErrorUnitUnknown, like every other error key here, is reachable only as a field.
    /// </summary>
    public static readonly ResourceKey ErrorUnitUnknown         = ResourceKey.For("variants.error.unit_unknown");
    public static readonly ResourceKey ErrorInUseLocked         = ResourceKey.For("variants.error.in_use_locked");
    public static readonly ResourceKey ErrorShippedLocked       = ResourceKey.For("variants.error.shipped_locked");
    public static readonly ResourceKey ErrorCodeLocked          = ResourceKey.For("variants.error.code_locked");
    public static readonly ResourceKey ErrorArchiveBlocked      = ResourceKey.For("variants.error.archive_blocked");
    /// <summary>
    /// ErrorArchiveBlocked and ErrorDefaultUnit are distinct strings, so each can be translated on
    /// its own.
    /// </summary>
    public static readonly ResourceKey ErrorDefaultUnit         = ResourceKey.For("variants.error.default_unit");
    /// <summary>
    /// UsedNone ("variants.unit.used_none") is separate from NotUsedYet
    /// ("variants.value.not_used_yet") in the attributes group.
    /// </summary>
    public static readonly ResourceKey UsedNone                 = ResourceKey.For("variants.unit.used_none");
    /// <summary>
    /// ValueEdit and ValueSaveChanges are declared under the units heading, but their strings use
    /// variants.value. Both are in Labels as "value_edit" and "value_save_changes".
    /// </summary>
    public static readonly ResourceKey ValueEdit                = ResourceKey.For("variants.value.edit");
    public static readonly ResourceKey ValueSaveChanges         = ResourceKey.For("variants.value.save_changes");
    public static readonly ResourceKey ToastValueSaved          = ResourceKey.For("variants.toast.value_saved");
    public static readonly ResourceKey ErrorValueInUse          = ResourceKey.For("variants.error.value_in_use");
    /// <summary>
    /// ErrorValueInUse and ErrorValueInUseCode are two separate strings, and ErrorAttributeInUse on
    /// the next line is a third.
    /// </summary>
    public static readonly ResourceKey ErrorValueInUseCode      = ResourceKey.For("variants.error.value_in_use_code");
    public static readonly ResourceKey ErrorAttributeInUse      = ResourceKey.For("variants.error.attribute_in_use");
    /// <summary>
    /// ToastAttributeAdded and ToastValueAdded use variants.toast like the unit toasts, and neither
    /// has a token.
    /// </summary>
    public static readonly ResourceKey ToastAttributeAdded      = ResourceKey.For("variants.toast.attribute_added");
    public static readonly ResourceKey ToastValueAdded          = ResourceKey.For("variants.toast.value_added");
    public static readonly ResourceKey ToastArchived            = ResourceKey.For("variants.toast.archived");
    public static readonly ResourceKey ToastRestored            = ResourceKey.For("variants.toast.restored");
    /// <summary>
    /// FieldShortExample is a separate string from FieldShort and FieldShortHint, and of the three
    /// only FieldShort has a token.
    /// </summary>
    public static readonly ResourceKey FieldShortExample        = ResourceKey.For("variants.field.short_example");
    /// <summary>
    /// Labels below reads each field it maps when its initialiser runs. C# runs static field and
    /// property initialisers in textual order, so a field declared after Labels would still hold
    /// its default value (null if ResourceKey is a class) when Labels captures it. Labels is filled
    /// by indexer assignment, so a repeated token silently replaces the earlier entry instead of
    /// throwing. A missing token makes Labels[token] throw, while TryGetValue returns false, and
    /// tokens are matched case-sensitively.
    /// </summary>
    public static readonly ResourceKey ErrorNeedsBoth           = ResourceKey.For("variants.error.needs_both");

    // ---- The label bindings ------------------------------------
    // Keyed by a short label token, so a label this screen names is looked up by key.

    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new Dictionary<string, ResourceKey>
        {
            ["segment_name"]               = SegmentName,
            ["segment_attributes"]         = SegmentAttributes,
            ["segment_units"]              = SegmentUnits,
            ["restore"]                    = Restore,
            ["archive"]                    = Archive,
            ["cancel"]                     = Cancel,
            ["close"]                      = Close,
            ["attribute_add"]              = AttributeAdd,
            ["attribute_list_title"]       = AttributeListTitle,
            ["attribute_list_name"]        = AttributeListName,
            ["column_value"]               = ColumnValue,
            ["column_code"]                = ColumnCode,
            ["column_used_by"]             = ColumnUsedBy,
            ["new_value_name"]             = NewValueName,
            ["new_value_placeholder"]      = NewValuePlaceholder,
            ["new_value_code"]             = NewValueCode,
            ["new_code_placeholder"]       = NewCodePlaceholder,
            ["new_value_label_code"]       = NewValueLabelCode,
            ["new_label_code_placeholder"] = NewLabelCodePlaceholder,
            ["column_label_code"]          = ColumnLabelCode,
            ["new_code_hint"]              = NewCodeHint,
            ["value_add"]                  = ValueAdd,
            ["value_edit"]                 = ValueEdit,
            ["value_save_changes"]         = ValueSaveChanges,
            ["key_enter"]                  = KeyEnter,
            ["show_archived_values"]       = ShowArchivedValues,
            ["attribute_archive"]          = AttributeArchive,
            ["sku_before"]                 = SkuBefore,
            ["sku_after"]                  = SkuAfter,
            ["note_policy"]                = NotePolicy,
            ["empty_heading"]              = EmptyHeading,
            ["empty_text"]                 = EmptyText,
            ["empty_note"]                 = EmptyNote,
            ["dialog_title"]               = DialogTitle,
            ["dialog_subtitle"]            = DialogSubtitle,
            ["field_attribute_name"]       = FieldAttributeName,
            ["field_attribute_code"]       = FieldAttributeCode,
            ["field_attribute_code_hint"]  = FieldAttributeCodeHint,
            ["dialog_save"]                = DialogSave,

            ["unit_new"]                   = UnitNew,
            ["unit_find"]                  = UnitFind,
            ["unit_find_name"]             = UnitFindName,
            ["unit_find_clear"]            = UnitFindClear,
            ["chips_name"]                 = ChipsName,
            ["unit_order_note"]            = UnitOrderNote,
            ["column_unit"]                = ColumnUnit,
            ["column_short"]               = ColumnShort,
            ["column_class"]               = ColumnClass,
            ["column_quantities"]          = ColumnQuantities,
            ["column_unit_used_by"]        = ColumnUnitUsedBy,
            ["unit_footnote"]              = UnitFootnote,
            ["show_archived_units"]        = ShowArchivedUnits,
            ["panel_subtitle"]             = PanelSubtitle,
            ["field_unit_name"]            = FieldUnitName,
            ["field_short"]                = FieldShort,
            ["field_unit_code"]            = FieldUnitCode,
            ["field_class"]                = FieldClass,
            ["field_decimals"]             = FieldDecimals,
            ["field_class_hint"]           = FieldClassHint,
            ["field_decimals_hint"]        = FieldDecimalsHint,
            ["counter_title"]              = CounterTitle,
            ["counter_quantity"]           = CounterQuantity,
            ["counter_receipt"]            = CounterReceipt,
            ["panel_save"]                 = PanelSave,
            ["panel_save_another"]         = PanelSaveAnother,
            ["panel_archive"]              = PanelArchive,
            ["panel_restore"]              = PanelRestore,
        };
}
