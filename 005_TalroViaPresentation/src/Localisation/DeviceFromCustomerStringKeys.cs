namespace TalroVia.Presentation.Localisation;

/// <summary>Localisation keys used by the device-from-customer flow.</summary>
public static partial class DeviceFromCustomerStringKeys {
    /// <summary>The sales-source step's heading.</summary>
    public const string SourceHeading = "device_from_customer.source_heading";

    /// <summary>The source step's shortcut for a documented checkout.</summary>
    public const string SourceSaleFlag = "device_from_customer.source_sale_flag";

    /// <summary>The source step's shortcut for an undocumented sale.</summary>
    public const string SourceUnrecorded = "device_from_customer.source_unrecorded";

    /// <summary>The step that identifies the unit's brand and type.</summary>
    public const string BrandTypeHeading = "device_from_customer.brand_type_heading";

    /// <summary>The step where a brand is created or added from the library.</summary>
    public const string BrandHeading = "device_from_customer.brand_heading";

    /// <summary>The step where another brand is returned to.</summary>
    public const string OtherBrandHeading = "device_from_customer.other_brand_heading";

    /// <summary>The step where the value the customer gave is chosen.</summary>
    public const string KindHeading = "device_from_customer.kind_heading";

    /// <summary>The customer-side branch's question.</summary>
    public const string FlagWhat = "device_from_customer.flag_what";

    /// <summary>Where to find a flagged sale.</summary>
    public const string FlagWhere = "device_from_customer.flag_where";

    /// <summary>A flagged sale belongs to another register.</summary>
    public const string FlagOtherRegister = "device_from_customer.flag_other_register";

    /// <summary>A flagged sale came through another edition.</summary>
    public const string FlagImported = "device_from_customer.flag_imported";

    /// <summary>The picker grid's accessible label.</summary>
    public const string PickerGridLabel = "device_from_customer.picker_grid_label";

    /// <summary>The series step's heading.</summary>
    public const string SeriesHeading = "device_from_customer.series_heading";

    /// <summary>The part-number step's heading.</summary>
    public const string PartNumberHeading = "device_from_customer.part_number_heading";

    /// <summary>The field whose answer the unit's serial matched.</summary>
    public const string MatchedSerialField = "device_from_customer.matched_serial_field";

    /// <summary>The serial match note.</summary>
    public const string MatchedSerialHint = "device_from_customer.matched_serial_hint";

    /// <summary>The field whose answer the unit's part number matched.</summary>
    public const string MatchedPartNumberField = "device_from_customer.matched_part_number_field";

    /// <summary>The part-number match note.</summary>
    public const string MatchedPartNumberHint = "device_from_customer.matched_part_number_hint";

    /// <summary>The documented flag's capture step's confirmation.</summary>
    public const string SaleFlagConfirmed = "device_from_customer.sale_flag_confirmed";

    /// <summary>The accepted-as-found confirmation.</summary>
    public const string AsFoundConfirmed = "device_from_customer.as_found_confirmed";

    /// <summary>The accepted-base explanation.</summary>
    public const string BaseReason = "device_from_customer.base_reason";

    /// <summary>The configure fold's sale's title.</summary>
    public const string FoldSale = "device_from_customer.fold_sale";

    /// <summary>The configure fold's accepted title.</summary>
    public const string FoldAccepted = "device_from_customer.fold_accepted";

    /// <summary>The configure fold's confirmation's question.</summary>
    public const string FoldQuestion = "device_from_customer.fold_question";
}
