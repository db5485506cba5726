/*
 * Names the localisation keys for the variants tab as static readonly ResourceKey fields. Each
 * field is built once by ResourceKey.For from a dotted string, and every string begins with
 * products.variants_tab. The class has no methods and no other state, so callers only read a field
 * and pass it on. Field names and key strings do not always match word for word, so search by the
 * string when tracing a text.
 */
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// String keys for the Variants tab.
/// </summary>
[EditionFeature(Feature.ProductCatalogue)]
public static class VariantsTabStringKeys
{
    /// <summary>
    /// These five keys share the products.variants_tab.attributes. stem: label, placeholder,
    /// search, no_matches and clear.
    /// </summary>
    public static readonly ResourceKey AttributesLabel = ResourceKey.For("products.variants_tab.attributes.label");
    public static readonly ResourceKey AttributesPlaceholder = ResourceKey.For("products.variants_tab.attributes.placeholder");
    public static readonly ResourceKey AttributesSearch = ResourceKey.For("products.variants_tab.attributes.search");
    public static readonly ResourceKey AttributesNoMatches = ResourceKey.For("products.variants_tab.attributes.no_matches");
    public static readonly ResourceKey AttributesClear = ResourceKey.For("products.variants_tab.attributes.clear");
    /// <summary>
    /// This key uses the singular attribute. stem, unlike the five keys above, so a search for the
    /// plural stem misses it.
    /// </summary>
    public static readonly ResourceKey AttributeValueCount = ResourceKey.For("products.variants_tab.attribute.value_count");
    /// <summary>
    /// This string is a whole key of its own and also the stem of the new_attribute. keys from
    /// NewAttributeTitle through CreateAndAdd.
    /// </summary>
    public static readonly ResourceKey NewAttribute = ResourceKey.For("products.variants_tab.new_attribute");
    public static readonly ResourceKey ManageAttributes = ResourceKey.For("products.variants_tab.manage_attributes");
    /// <summary>
    /// Heading sits directly under products.variants_tab. AttributesHeading two lines down is the
    /// separate attributes.heading key.
    /// </summary>
    public static readonly ResourceKey Heading = ResourceKey.For("products.variants_tab.heading");
    public static readonly ResourceKey AddAttribute = ResourceKey.For("products.variants_tab.add_attribute");
    public static readonly ResourceKey AttributesHeading = ResourceKey.For("products.variants_tab.attributes.heading");
    public static readonly ResourceKey ViewList = ResourceKey.For("products.variants_tab.view_list");
    public static readonly ResourceKey ViewMatrix = ResourceKey.For("products.variants_tab.view_matrix");
    public static readonly ResourceKey NewAttributeTitle = ResourceKey.For("products.variants_tab.new_attribute.title");
    /// <summary>
    /// FirstAttributeTitle and FirstAttributeLead use first_title and first_lead under
    /// new_attribute., beside the plain title key of NewAttributeTitle.
    /// </summary>
    public static readonly ResourceKey FirstAttributeTitle = ResourceKey.For("products.variants_tab.new_attribute.first_title");
    public static readonly ResourceKey FirstAttributeLead = ResourceKey.For("products.variants_tab.new_attribute.first_lead");
    public static readonly ResourceKey NewAttributeNote = ResourceKey.For("products.variants_tab.new_attribute.note");
    /// <summary>
    /// NameLabel, ValuesLabel and CreateAndAdd end in name, values and create, without the label or
    /// and_add wording of their field names.
    /// </summary>
    public static readonly ResourceKey NameLabel = ResourceKey.For("products.variants_tab.new_attribute.name");
    public static readonly ResourceKey ValuesLabel = ResourceKey.For("products.variants_tab.new_attribute.values");
    public static readonly ResourceKey ValuesHint = ResourceKey.For("products.variants_tab.new_attribute.values_hint");
    public static readonly ResourceKey CreateAndAdd = ResourceKey.For("products.variants_tab.new_attribute.create");
    /// <summary>
    /// Required takes the short products.variants_tab.required key. LabelCodeRequired and
    /// NameRequired further down carry keys of their own, so these are three distinct keys.
    /// </summary>
    public static readonly ResourceKey Required = ResourceKey.For("products.variants_tab.required");
    /// <summary>
    /// add_value is both a full key here and the stem of the three add_value. keys that follow:
    /// placeholder, select_hint and create_hint.
    /// </summary>
    public static readonly ResourceKey AddValue = ResourceKey.For("products.variants_tab.add_value");
    public static readonly ResourceKey NewValuePlaceholder = ResourceKey.For("products.variants_tab.add_value.placeholder");
    public static readonly ResourceKey ValueSelectHint = ResourceKey.For("products.variants_tab.add_value.select_hint");
    public static readonly ResourceKey ValueCreateHint = ResourceKey.For("products.variants_tab.add_value.create_hint");
    /// <summary>
    /// Eight keys share the label_code. stem: label, hint, placeholder, required, missing,
    /// duplicate, taken and invalid.
    /// </summary>
    public static readonly ResourceKey LabelCodeLabel = ResourceKey.For("products.variants_tab.label_code.label");
    public static readonly ResourceKey LabelCodeHint = ResourceKey.For("products.variants_tab.label_code.hint");
    public static readonly ResourceKey LabelCodePlaceholder = ResourceKey.For("products.variants_tab.label_code.placeholder");
    public static readonly ResourceKey LabelCodeRequired = ResourceKey.For("products.variants_tab.label_code.required");
    public static readonly ResourceKey LabelCodesMissing = ResourceKey.For("products.variants_tab.label_code.missing");
    public static readonly ResourceKey LabelCodeDuplicate = ResourceKey.For("products.variants_tab.label_code.duplicate");
    public static readonly ResourceKey LabelCodeTaken = ResourceKey.For("products.variants_tab.label_code.taken");
    public static readonly ResourceKey LabelCodeInvalid = ResourceKey.For("products.variants_tab.label_code.invalid");
    public static readonly ResourceKey TakeOff = ResourceKey.For("products.variants_tab.take_off");
    public static readonly ResourceKey ValueInUse = ResourceKey.For("products.variants_tab.value_in_use");
    public static readonly ResourceKey CountOf = ResourceKey.For("products.variants_tab.count_of");
    /// <summary>
    /// Five keys sit under summary.: new, existing, left_out, nothing and too_many.
    /// </summary>
    public static readonly ResourceKey SummaryNew = ResourceKey.For("products.variants_tab.summary.new");
    public static readonly ResourceKey SummaryExisting = ResourceKey.For("products.variants_tab.summary.existing");
    public static readonly ResourceKey SummaryLeftOut = ResourceKey.For("products.variants_tab.summary.left_out");
    public static readonly ResourceKey SummaryNothing = ResourceKey.For("products.variants_tab.summary.nothing");
    public static readonly ResourceKey SummaryTooMany = ResourceKey.For("products.variants_tab.summary.too_many");
    /// <summary>
    /// The stock. stem holds five keys. StockSplitLeft, StockSplitDone and StockSplitOver map to
    /// left, done and over, with no split in the string.
    /// </summary>
    public static readonly ResourceKey StockSplitLeft = ResourceKey.For("products.variants_tab.stock.left");
    public static readonly ResourceKey StockSplitDone = ResourceKey.For("products.variants_tab.stock.done");
    public static readonly ResourceKey StockSplitOver = ResourceKey.For("products.variants_tab.stock.over");
    public static readonly ResourceKey StockNotDistributed = ResourceKey.For("products.variants_tab.stock.not_distributed");
    public static readonly ResourceKey StockPlaceholder = ResourceKey.For("products.variants_tab.stock.placeholder");
    /// <summary>
    /// LeftOutLabel, LeaveOut and PutBack sit directly under products.variants_tab as left_out,
    /// leave_out and put_back, with no group stem.
    /// </summary>
    public static readonly ResourceKey LeftOutLabel = ResourceKey.For("products.variants_tab.left_out");
    public static readonly ResourceKey LeaveOut = ResourceKey.For("products.variants_tab.leave_out");
    public static readonly ResourceKey PutBack = ResourceKey.For("products.variants_tab.put_back");
    /// <summary>
    /// CopiedFromProduct maps to copied_note and LevelDefaultsHint to level_defaults, so neither
    /// key repeats its field name.
    /// </summary>
    public static readonly ResourceKey CopiedFromProduct = ResourceKey.For("products.variants_tab.copied_note");
    public static readonly ResourceKey LevelDefaultsHint = ResourceKey.For("products.variants_tab.level_defaults");
    /// <summary>
    /// issue_barcodes_hint is a flat key of its own, not a child of issue_barcodes.
    /// </summary>
    public static readonly ResourceKey IssueBarcodes = ResourceKey.For("products.variants_tab.issue_barcodes");
    public static readonly ResourceKey IssueBarcodesHint = ResourceKey.For("products.variants_tab.issue_barcodes_hint");
    /// <summary>
    /// page_of, page_previous and page_next are flat keys joined by underscores rather than sharing
    /// a page. stem.
    /// </summary>
    public static readonly ResourceKey PageOf = ResourceKey.For("products.variants_tab.page_of");
    public static readonly ResourceKey PagePrevious = ResourceKey.For("products.variants_tab.page_previous");
    public static readonly ResourceKey PageNext = ResourceKey.For("products.variants_tab.page_next");
    public static readonly ResourceKey WithoutBarcode = ResourceKey.For("products.variants_tab.without_barcode");
    /// <summary>
    /// The barcode keys are flat and differ only by word order and plural. give_barcodes,
    /// barcode_give, barcodes_given and barcodes_not_given are four separate keys, and
    /// barcode_give_name is a fifth.
    /// </summary>
    public static readonly ResourceKey GiveBarcodes = ResourceKey.For("products.variants_tab.give_barcodes");
    public static readonly ResourceKey BarcodesGiven = ResourceKey.For("products.variants_tab.barcodes_given");
    public static readonly ResourceKey BarcodesNotGiven = ResourceKey.For("products.variants_tab.barcodes_not_given");
    public static readonly ResourceKey CreatedWithBarcodes = ResourceKey.For("products.variants_tab.created_with_barcodes");
    public static readonly ResourceKey BarcodeHeader = ResourceKey.For("products.variants_tab.barcode_header");
    public static readonly ResourceKey BarcodeOnSave = ResourceKey.For("products.variants_tab.barcode_on_save");
    public static readonly ResourceKey BarcodeType = ResourceKey.For("products.variants_tab.barcode_type");
    public static readonly ResourceKey BarcodesSaved = ResourceKey.For("products.variants_tab.barcodes_saved");
    public static readonly ResourceKey BarcodeTwice = ResourceKey.For("products.variants_tab.barcode_twice");
    public static readonly ResourceKey BarcodeGive = ResourceKey.For("products.variants_tab.barcode_give");
    public static readonly ResourceKey BarcodeGiveName = ResourceKey.For("products.variants_tab.barcode_give_name");
    /// <summary>
    /// attribute_made is not a stem. attribute_made_with_gaps further down is its own flat key, as
    /// is attribute_already_there.
    /// </summary>
    public static readonly ResourceKey AttributeInUse = ResourceKey.For("products.variants_tab.attribute_in_use");
    public static readonly ResourceKey AttributeMade = ResourceKey.For("products.variants_tab.attribute_made");
    public static readonly ResourceKey AttributeAlreadyThere = ResourceKey.For("products.variants_tab.attribute_already_there");
    public static readonly ResourceKey ValueMade = ResourceKey.For("products.variants_tab.value_made");
    public static readonly ResourceKey AttributeMadeWithGaps = ResourceKey.For("products.variants_tab.attribute_made_with_gaps");
    /// <summary>
    /// name_required is flat under products.variants_tab and is separate from the
    /// new_attribute.name key behind NameLabel.
    /// </summary>
    public static readonly ResourceKey NameRequired = ResourceKey.For("products.variants_tab.name_required");
    public static readonly ResourceKey WriteFailed = ResourceKey.For("products.variants_tab.write_failed");
    /// <summary>
    /// Six keys sit under filter.: all, clear, label, showing, none and hidden_edits.
    /// </summary>
    public static readonly ResourceKey FilterAll = ResourceKey.For("products.variants_tab.filter.all");
    public static readonly ResourceKey FilterClear = ResourceKey.For("products.variants_tab.filter.clear");
    public static readonly ResourceKey FilterLabel = ResourceKey.For("products.variants_tab.filter.label");
    public static readonly ResourceKey FilterShowing = ResourceKey.For("products.variants_tab.filter.showing");
    public static readonly ResourceKey FilterNone = ResourceKey.For("products.variants_tab.filter.none");
    public static readonly ResourceKey FilterHiddenEdits = ResourceKey.For("products.variants_tab.filter.hidden_edits");
    /// <summary>
    /// The last group, bulk., holds six keys: label, hint, apply, nothing, invalid and done.
    /// </summary>
    public static readonly ResourceKey BulkLabel = ResourceKey.For("products.variants_tab.bulk.label");
    public static readonly ResourceKey BulkHint = ResourceKey.For("products.variants_tab.bulk.hint");
    public static readonly ResourceKey BulkApply = ResourceKey.For("products.variants_tab.bulk.apply");
    public static readonly ResourceKey BulkNothing = ResourceKey.For("products.variants_tab.bulk.nothing");
    public static readonly ResourceKey BulkInvalid = ResourceKey.For("products.variants_tab.bulk.invalid");
    public static readonly ResourceKey BulkDone = ResourceKey.For("products.variants_tab.bulk.done");
}
