/*
 * Builds the datastore's ordered list of schema migrations and loads each migration's SQL text
 * from resources embedded in this assembly. All() creates one Migration per entry, giving its
 * number, name, Light or Heavy classification and the text returned by Read. Only entry 478 passes
 * a fifth argument, DeviceCodesPreflight.Check, which is handed over as a method and not called
 * here. Read turns a file name into a manifest resource name, opens that resource and returns its
 * full text, or throws if the resource is absent. Nothing is cached, so every call to All() reads
 * every resource again and returns a new list.
 */
namespace TalroVia.Persistence.Migrations;

/// <summary>
/// The ordered set of schema migrations the datastore applies, each with its number, name,
/// classification and SQL.
///
/// <para>
/// The SQL lives in resource files rather than in string literals so the migration that created a
/// datastore months ago is still byte-for-byte what it was when it ran. A literal in a class gets
/// reformatted the next time someone tidies the file; a resource does not.
/// </para>
/// </summary>
public static class P0Migrations
{
    /// <summary>
    /// All() is expression-bodied, so each call builds a fresh list and calls Read once per entry.
    /// It does not return a shared cached instance. The collection expression is evaluated element
    /// by element. If any Read throws, the whole call fails, so a caller either gets every
    /// migration or none. Entries are written in rising number order, and nothing here sorts,
    /// checks uniqueness or checks continuity. The numbers also skip values, for example 53 to 57,
    /// 94 to 400 and 510 to 516. Each file name repeats its number padded to four digits, such as
    /// 17 and "0017_".
    /// </summary>
    public static IReadOnlyList<Migration> All() =>
        [
            new Migration(1, "core_schema", MigrationClassification.Light, Read("0001_core_schema.sql")),
            new Migration(2, "immutability_guards", MigrationClassification.Light, Read("0002_immutability_guards.sql")),
            new Migration(3, "datastore_session", MigrationClassification.Light, Read("0003_datastore_session.sql")),
            new Migration(4, "audit_write_failure", MigrationClassification.Light, Read("0004_audit_write_failure.sql")),
            new Migration(5, "users_and_credentials", MigrationClassification.Light, Read("0005_users_and_credentials.sql")),
            new Migration(6, "roles_and_permissions", MigrationClassification.Light, Read("0006_roles_and_permissions.sql")),
            new Migration(7, "settings_and_business_profile", MigrationClassification.Light, Read("0007_settings_and_business_profile.sql")),
            new Migration(8, "catalog", MigrationClassification.Light, Read("0008_catalog.sql")),
            new Migration(9, "numbering_series", MigrationClassification.Light, Read("0009_numbering_series.sql")),
            new Migration(10, "inventory_ledger", MigrationClassification.Light, Read("0010_inventory_ledger.sql")),
            new Migration(11, "cart_state", MigrationClassification.Light, Read("0011_cart_state.sql")),
            new Migration(12, "hardware_and_printing", MigrationClassification.Light, Read("0012_hardware_and_printing.sql")),
            new Migration(13, "payment_methods", MigrationClassification.Light, Read("0013_payment_methods.sql")),
            new Migration(14, "onboarding_state", MigrationClassification.Light, Read("0014_onboarding_state.sql")),
            new Migration(15, "sale_operation_uniqueness", MigrationClassification.Light, Read("0015_sale_operation_uniqueness.sql")),
            new Migration(16, "shipped_role_grants", MigrationClassification.Light, Read("0016_shipped_role_grants.sql")),
            new Migration(17, "cart_state_base_unit_precision", MigrationClassification.Light, Read("0017_cart_state_base_unit_precision.sql")),
            new Migration(18, "tax_groups", MigrationClassification.Light, Read("0018_tax_groups.sql")),
            new Migration(19, "print_job_enqueue_order", MigrationClassification.Light, Read("0019_print_job_enqueue_order.sql")),
            new Migration(20, "backup_record", MigrationClassification.Light, Read("0020_backup_record.sql")),
            new Migration(21, "stock_adjustment", MigrationClassification.Light, Read("0021_stock_adjustment.sql")),
            new Migration(22, "customer", MigrationClassification.Light, Read("0022_customer.sql")),
            new Migration(23, "customer_credit", MigrationClassification.Light, Read("0023_customer_credit.sql")),
            new Migration(24, "register_session", MigrationClassification.Light, Read("0024_register_session.sql")),
            new Migration(25, "cash_movement", MigrationClassification.Light, Read("0025_cash_movement.sql")),
            new Migration(26, "return_document", MigrationClassification.Light, Read("0026_return_document.sql")),
            new Migration(27, "held_order", MigrationClassification.Light, Read("0027_held_order.sql")),
            new Migration(28, "shortcut_binding", MigrationClassification.Light, Read("0028_shortcut_binding.sql")),
            new Migration(29, "barcode_sequence", MigrationClassification.Light, Read("0029_barcode_sequence.sql")),
            new Migration(30, "supplier_and_purchase_bill", MigrationClassification.Light, Read("0030_supplier_and_purchase_bill.sql")),
            new Migration(31, "finance_accounts_and_expenses", MigrationClassification.Light, Read("0031_finance_accounts_and_expenses.sql")),
            new Migration(32, "stock_count", MigrationClassification.Light, Read("0032_stock_count.sql")),
            new Migration(33, "stock_transfer", MigrationClassification.Light, Read("0033_stock_transfer.sql")),
            new Migration(34, "tax_precedence_and_conditions", MigrationClassification.Heavy, Read("0034_tax_precedence_and_conditions.sql")),
            new Migration(35, "product_record", MigrationClassification.Heavy, Read("0035_product_record.sql")),
            new Migration(36, "batch", MigrationClassification.Light, Read("0036_batch.sql")),
            new Migration(37, "password_minimum", MigrationClassification.Light, Read("0037_password_minimum.sql")),
            new Migration(38, "payment_method_shortcut", MigrationClassification.Light, Read("0038_payment_method_shortcut.sql")),
            new Migration(39, "supplier_payment", MigrationClassification.Light, Read("0039_supplier_payment.sql")),
            new Migration(40, "purchase_return", MigrationClassification.Light, Read("0040_purchase_return.sql")),
            new Migration(41, "discounts_that_survive", MigrationClassification.Light, Read("0041_discounts_that_survive.sql")),
            new Migration(42, "purchase_bill_void", MigrationClassification.Light, Read("0042_purchase_bill_void.sql")),
            new Migration(43, "return_settlement", MigrationClassification.Heavy, Read("0043_return_settlement.sql")),
            new Migration(44, "register_session_approval", MigrationClassification.Light, Read("0044_register_session_approval.sql")),
            new Migration(45, "stock_count_readings", MigrationClassification.Light, Read("0045_stock_count_readings.sql")),
            new Migration(46, "transfer_lifecycle_and_approval", MigrationClassification.Heavy, Read("0046_transfer_lifecycle_and_approval.sql")),
            new Migration(47, "product_variants", MigrationClassification.Light, Read("0047_product_variants.sql")),
            new Migration(48, "stock_count_lifecycle", MigrationClassification.Heavy, Read("0048_stock_count_lifecycle.sql")),
            new Migration(49, "stock_count_line_uniqueness", MigrationClassification.Light, Read("0049_stock_count_line_uniqueness.sql")),
            new Migration(50, "stock_count_import", MigrationClassification.Light, Read("0050_stock_count_import.sql")),
            new Migration(51, "label_templates", MigrationClassification.Heavy, Read("0051_label_templates.sql")),
            new Migration(52, "stock_count_sections", MigrationClassification.Light, Read("0052_stock_count_sections.sql")),
            new Migration(53, "stock_count_category_snapshot", MigrationClassification.Light, Read("0053_stock_count_category_snapshot.sql")),
            new Migration(57, "sale_line_batch_no", MigrationClassification.Light, Read("0057_sale_line_batch_no.sql")),
            new Migration(58, "credit_terms_and_approvals", MigrationClassification.Light, Read("0058_credit_terms_and_approvals.sql")),
            new Migration(59, "customer_code_sequence", MigrationClassification.Light, Read("0059_customer_code_sequence.sql")),
            new Migration(60, "alert_acknowledgements", MigrationClassification.Light, Read("0060_alert_acknowledgements.sql")),
            new Migration(70, "device_registry", MigrationClassification.Light, Read("0070_device_registry.sql")),
            new Migration(71, "admin_recovery_and_account_link", MigrationClassification.Light, Read("0071_admin_recovery_and_account_link.sql")),
            new Migration(72, "oplog", MigrationClassification.Light, Read("0072_oplog.sql")),
            new Migration(73, "pairing_and_trust", MigrationClassification.Light, Read("0073_pairing_and_trust.sql")),
            new Migration(74, "replication_state", MigrationClassification.Light, Read("0074_replication_state.sql")),
            new Migration(75, "document_backfill", MigrationClassification.Light, Read("0075_document_backfill.sql")),
            new Migration(76, "peer_claim", MigrationClassification.Light, Read("0076_peer_claim.sql")),
            new Migration(77, "cost_fold", MigrationClassification.Light, Read("0077_cost_fold.sql")),
            new Migration(78, "tombstone", MigrationClassification.Light, Read("0078_tombstone.sql")),
            new Migration(79, "sequence_grant", MigrationClassification.Light, Read("0079_sequence_grant.sql")),
            new Migration(80, "held_order_ownership", MigrationClassification.Light, Read("0080_held_order_ownership.sql")),
            new Migration(81, "unit_class", MigrationClassification.Light, Read("0081_unit_class.sql")),
            new Migration(82, "expiry_generalised", MigrationClassification.Heavy, Read("0082_expiry_generalised.sql")),
            new Migration(83, "operation_kind", MigrationClassification.Light, Read("0083_operation_kind.sql")),
            new Migration(84, "serial_capture", MigrationClassification.Light, Read("0084_serial_capture.sql")),
            new Migration(85, "food_service_order", MigrationClassification.Light, Read("0085_food_service_order.sql")),
            new Migration(86, "sale_line_warranty_snapshot", MigrationClassification.Light, Read("0086_sale_line_warranty_snapshot.sql")),
            new Migration(87, "cost_fold_operation", MigrationClassification.Light, Read("0087_cost_fold_operation.sql")),
            new Migration(88, "canonical_customer_group_uids", MigrationClassification.Light, Read("0088_canonical_customer_group_uids.sql")),
            new Migration(89, "cost_fold_horizon", MigrationClassification.Light, Read("0089_cost_fold_horizon.sql")),
            new Migration(90, "cost_fold_input_effect", MigrationClassification.Light, Read("0090_cost_fold_input_effect.sql")),
            new Migration(91, "cloud_onboarding", MigrationClassification.Light, Read("0091_cloud_onboarding.sql")),
            new Migration(92, "recovery_operations", MigrationClassification.Light, Read("0092_recovery_operations.sql")),
            new Migration(93, "cloud_telemetry", MigrationClassification.Light, Read("0093_cloud_telemetry.sql")),
            new Migration(94, "held_order_claim", MigrationClassification.Light, Read("0094_held_order_claim.sql")),
            new Migration(400, "card_reference_optional", MigrationClassification.Light, Read("0400_card_reference_optional.sql")),
            new Migration(401, "transaction_id_optional", MigrationClassification.Light, Read("0401_transaction_id_optional.sql")),
            new Migration(402, "exchange_and_store_credit", MigrationClassification.Light, Read("0402_exchange_and_store_credit.sql")),
            new Migration(403, "return_line_reason", MigrationClassification.Light, Read("0403_return_line_reason.sql")),
            new Migration(404, "usb_and_windows_print_targets", MigrationClassification.Heavy, Read("0404_usb_and_windows_print_targets.sql")),
            new Migration(405, "bluetooth_print_target", MigrationClassification.Heavy, Read("0405_bluetooth_print_target.sql")),
            new Migration(406, "licence_binding", MigrationClassification.Light, Read("0406_licence_binding.sql")),
            new Migration(407, "datastore_edition", MigrationClassification.Light, Read("0407_datastore_edition.sql")),
            new Migration(408, "licence_binding_before_its_business", MigrationClassification.Light, Read("0408_licence_binding_before_its_business.sql")),
            new Migration(409, "access_setup_and_datastore_seal", MigrationClassification.Light, Read("0409_access_setup_and_datastore_seal.sql")),
            new Migration(410, "user_pin_default", MigrationClassification.Light, Read("0410_user_pin_default.sql")),
            new Migration(411, "device_checkin", MigrationClassification.Light, Read("0411_device_checkin.sql")),
            new Migration(412, "telephone_ceremonies", MigrationClassification.Light, Read("0412_telephone_ceremonies.sql")),
            new Migration(413, "user_credential_branch_origin", MigrationClassification.Light, Read("0413_user_credential_branch_origin.sql")),
            new Migration(414, "lockout_threshold_twenty", MigrationClassification.Light, Read("0414_lockout_threshold_twenty.sql")),
            new Migration(415, "access_setup_computer_name", MigrationClassification.Light, Read("0415_access_setup_computer_name.sql")),
            new Migration(416, "access_setup_edition_notice", MigrationClassification.Light, Read("0416_access_setup_edition_notice.sql")),
            new Migration(417, "customer_group_discount", MigrationClassification.Light, Read("0417_customer_group_discount.sql")),
            new Migration(418, "group_discount_on_the_sale", MigrationClassification.Light, Read("0418_group_discount_on_the_sale.sql")),
            new Migration(419, "serial_attributes_and_adjustment_client_key", MigrationClassification.Heavy, Read("0419_serial_attributes_and_adjustment_client_key.sql")),
            new Migration(420, "group_prices", MigrationClassification.Light, Read("0420_group_prices.sql")),
            new Migration(421, "audit_entity_index", MigrationClassification.Light, Read("0421_audit_entity_index.sql")),
            new Migration(422, "purchase_order_and_goods_receipt", MigrationClassification.Light, Read("0422_purchase_order_and_goods_receipt.sql")),
            new Migration(423, "purchase_bill_against_receipts", MigrationClassification.Light, Read("0423_purchase_bill_against_receipts.sql")),
            new Migration(424, "sale_line_category_and_brand", MigrationClassification.Light, Read("0424_sale_line_category_and_brand.sql")),
            new Migration(425, "report_indexes", MigrationClassification.Light, Read("0425_report_indexes.sql")),
            new Migration(426, "audit_action_index", MigrationClassification.Light, Read("0426_audit_action_index.sql")),
            new Migration(427, "staff_member_app_access", MigrationClassification.Light, Read("0427_staff_member_app_access.sql")),
            new Migration(428, "account_identity", MigrationClassification.Heavy, Read("0428_account_identity.sql")),
            new Migration(429, "account_transfer", MigrationClassification.Heavy, Read("0429_account_transfer.sql")),
            new Migration(430, "expense_void", MigrationClassification.Light, Read("0430_expense_void.sql")),
            new Migration(431, "store_credit_expiry", MigrationClassification.Light, Read("0431_store_credit_expiry.sql")),
            new Migration(432, "one_owner_role", MigrationClassification.Light, Read("0432_one_owner_role.sql")),
            new Migration(433, "staff_pay_numbering", MigrationClassification.Heavy, Read("0433_staff_pay_numbering.sql")),
            new Migration(434, "staff_attendance_and_pay_setup", MigrationClassification.Light, Read("0434_staff_attendance_and_pay_setup.sql")),
            new Migration(435, "staff_pay_documents", MigrationClassification.Light, Read("0435_staff_pay_documents.sql")),
            new Migration(436, "staff_pay_loans_basis_and_final_pay", MigrationClassification.Light, Read("0436_staff_pay_loans_basis_and_final_pay.sql")),
            new Migration(437, "product_images", MigrationClassification.Light, Read("0437_product_images.sql")),
            new Migration(438, "sync_resolution", MigrationClassification.Light, Read("0438_sync_resolution.sql")),
            new Migration(439, "barcode_labels", MigrationClassification.Light, Read("0439_barcode_labels.sql")),
            new Migration(440, "customer_group_colour", MigrationClassification.Light, Read("0440_customer_group_colour.sql")),
            new Migration(441, "store_credit_voucher", MigrationClassification.Light, Read("0441_store_credit_voucher.sql")),
            new Migration(442, "store_credit_manage", MigrationClassification.Light, Read("0442_store_credit_manage.sql")),
            new Migration(443, "sale_correction", MigrationClassification.Light, Read("0443_sale_correction.sql")),
            new Migration(444, "pack_levels", MigrationClassification.Light, Read("0444_pack_levels.sql")),
            new Migration(445, "return_correction", MigrationClassification.Light, Read("0445_return_correction.sql")),
            new Migration(446, "customer_group_credit_limit", MigrationClassification.Light, Read("0446_customer_group_credit_limit.sql")),
            new Migration(447, "party_link", MigrationClassification.Light, Read("0447_party_link.sql")),
            new Migration(448, "product_supplier", MigrationClassification.Heavy, Read("0448_product_supplier.sql")),
            new Migration(449, "supplier_payment_key_and_credit", MigrationClassification.Light, Read("0449_supplier_payment_key_and_credit.sql")),
            new Migration(450, "sales_documents_travel", MigrationClassification.Light, Read("0450_sales_documents_travel.sql")),
            new Migration(453, "stock_and_money_documents_travel", MigrationClassification.Light, Read("0453_stock_and_money_documents_travel.sql")),
            new Migration(461, "customer_refund_numbering", MigrationClassification.Heavy, Read("0461_customer_refund_numbering.sql")),
            new Migration(462, "customer_refund", MigrationClassification.Light, Read("0462_customer_refund.sql")),
            new Migration(464, "expense_cash_movement", MigrationClassification.Light, Read("0464_expense_cash_movement.sql")),
            new Migration(465, "purchase_return_lot_and_key", MigrationClassification.Light, Read("0465_purchase_return_lot_and_key.sql")),
            new Migration(466, "sync_resolution_product_clash", MigrationClassification.Heavy, Read("0466_sync_resolution_product_clash.sql")),
            new Migration(467, "customer_refund_travels", MigrationClassification.Light, Read("0467_customer_refund_travels.sql")),
            new Migration(468, "refused_document", MigrationClassification.Light, Read("0468_refused_document.sql")),
            new Migration(469, "alert_seen_per_person", MigrationClassification.Light, Read("0469_alert_seen_per_person.sql")),
            new Migration(470, "alert_open_and_history", MigrationClassification.Light, Read("0470_alert_open_and_history.sql")),
            new Migration(471, "customers_without_a_limit_inherit", MigrationClassification.Light, Read("0471_customers_without_a_limit_inherit.sql")),
            new Migration(472, "card_settlement", MigrationClassification.Light, Read("0472_card_settlement.sql")),
            new Migration(473, "sale_line_barcode", MigrationClassification.Light, Read("0473_sale_line_barcode.sql")),
            new Migration(474, "promotions", MigrationClassification.Light, Read("0474_promotions.sql")),
            new Migration(475, "sale_line_promotion", MigrationClassification.Light, Read("0475_sale_line_promotion.sql")),
            new Migration(476, "devices_cost_and_facts", MigrationClassification.Heavy, Read("0476_devices_cost_and_facts.sql")),
            new Migration(477, "warranty_covers", MigrationClassification.Light, Read("0477_warranty_covers.sql")),
            new Migration(478, "device_codes", MigrationClassification.Heavy, Read("0478_device_codes.sql"), DeviceCodesPreflight.Check),
            new Migration(479, "serial_event", MigrationClassification.Light, Read("0479_serial_event.sql")),
            new Migration(480, "purchase_units", MigrationClassification.Light, Read("0480_purchase_units.sql")),
            new Migration(481, "device_register_travels", MigrationClassification.Light, Read("0481_device_register_travels.sql")),
            new Migration(482, "basket_device_lines", MigrationClassification.Light, Read("0482_basket_device_lines.sql")),
            new Migration(483, "device_cost_correction_event", MigrationClassification.Heavy, Read("0483_device_cost_correction_event.sql")),
            new Migration(484, "warranty_cover_for", MigrationClassification.Light, Read("0484_warranty_cover_for.sql")),
            new Migration(485, "promotion_device_conditions", MigrationClassification.Light, Read("0485_promotion_device_conditions.sql")),
            new Migration(486, "product_mrp", MigrationClassification.Light, Read("0486_product_mrp.sql")),
            new Migration(487, "supplier_customer_seller", MigrationClassification.Light, Read("0487_supplier_customer_seller.sql")),
            new Migration(488, "trade_in", MigrationClassification.Light, Read("0488_trade_in.sql")),
            new Migration(489, "trade_in_unit_before", MigrationClassification.Light, Read("0489_trade_in_unit_before.sql")),
            new Migration(490, "size_label_code", MigrationClassification.Light, Read("0490_size_label_code.sql")),
            new Migration(491, "salesperson_commission", MigrationClassification.Light, Read("0491_salesperson_commission.sql")),
            new Migration(493, "commission_in_pay", MigrationClassification.Heavy, Read("0493_commission_in_pay.sql")),
            new Migration(495, "return_without_receipt", MigrationClassification.Light, Read("0495_return_without_receipt.sql")),
            new Migration(496, "label_code_four_and_label_design_choices", MigrationClassification.Heavy, Read("0496_label_code_four_and_label_design_choices.sql")),
            new Migration(497, "trade_in_seller", MigrationClassification.Light, Read("0497_trade_in_seller.sql")),
            new Migration(498, "commission_carry", MigrationClassification.Light, Read("0498_commission_carry.sql")),
            new Migration(499, "mrp_ceiling", MigrationClassification.Light, Read("0499_mrp_ceiling.sql")),
            new Migration(500, "product_storage_conditions", MigrationClassification.Light, Read("0500_product_storage_conditions.sql")),
            new Migration(501, "batch_event_and_alias", MigrationClassification.Light, Read("0501_batch_event_and_alias.sql")),
            new Migration(502, "basket_line_lot", MigrationClassification.Light, Read("0502_basket_line_lot.sql")),
            new Migration(503, "purge_guards_honour_maintenance", MigrationClassification.Light, Read("0503_purge_guards_honour_maintenance.sql")),
            new Migration(504, "commission_amount_per_sale", MigrationClassification.Heavy, Read("0504_commission_amount_per_sale.sql")),
            new Migration(505, "canonical_expense_category_uids", MigrationClassification.Heavy, Read("0505_canonical_expense_category_uids.sql")),
            new Migration(506, "return_void", MigrationClassification.Light, Read("0506_return_void.sql")),
            new Migration(507, "bulk_edit", MigrationClassification.Light, Read("0507_bulk_edit.sql")),
            new Migration(508, "bulk_edit_speed_indexes", MigrationClassification.Light, Read("0508_bulk_edit_speed_indexes.sql")),
            new Migration(509, "licence_memory", MigrationClassification.Light, Read("0509_licence_memory.sql")),
            new Migration(510, "catalogue_library", MigrationClassification.Light, Read("0510_catalogue_library.sql")),
            new Migration(516, "purchase_order_cost_optional_supplier_optional", MigrationClassification.Heavy, Read("0516_purchase_order_cost_optional_supplier_optional.sql")),
            new Migration(517, "backup_record_before_restore_trigger", MigrationClassification.Heavy, Read("0517_backup_record_before_restore_trigger.sql")),
            new Migration(518, "return_document_customer_index", MigrationClassification.Light, Read("0518_return_document_customer_index.sql")),
            new Migration(519, "datastore_highest_edition", MigrationClassification.Light, Read("0519_datastore_highest_edition.sql")),
            new Migration(520, "product_is_medicine", MigrationClassification.Light, Read("0520_product_is_medicine.sql")),
            new Migration(521, "clear_stale_device_incomplete", MigrationClassification.Light, Read("0521_clear_stale_device_incomplete.sql")),
            new Migration(522, "basket_line_below_minimum_authorisation", MigrationClassification.Light, Read("0522_basket_line_below_minimum_authorisation.sql")),
            new Migration(523, "payslip_not_marked_days", MigrationClassification.Light, Read("0523_payslip_not_marked_days.sql")),
            new Migration(524, "basket_line_discount_choice", MigrationClassification.Light, Read("0524_basket_line_discount_choice.sql")),
            new Migration(525, "sales_side_stores", MigrationClassification.Light, Read("0525_sales_side_stores.sql")),
            new Migration(527, "staff_and_label_stores", MigrationClassification.Light, Read("0527_staff_and_label_stores.sql")),
            new Migration(528, "staff_pay_document_store", MigrationClassification.Light, Read("0528_staff_pay_document_store.sql")),
            new Migration(529, "basket_line_columns", MigrationClassification.Light, Read("0529_basket_line_columns.sql"))
        ];

    /// <summary>
    /// Loads one embedded SQL file as text. The file name is used exactly as given. The file names
    /// in All() carry their own ".sql" extension, and Read adds nothing to them beyond the
    /// namespace and ".Sql." prefix.
    /// </summary>
    private static string Read(string fileName)
    {
        // The assembly that holds P0Migrations is also where the SQL resources are looked up. The
        // resources must be embedded in this same assembly; a SQL file embedded in another project
        // is never found.
        var assembly = typeof(P0Migrations).Assembly;
        // The resource name is built from this class's namespace, then ".Sql.", then the file
        // name. For "0001_core_schema.sql" that gives
        // "TalroVia.Persistence.Migrations.Sql.0001_core_schema.sql". A SQL file that is embedded
        // under another folder or namespace will not match this name and is reported as missing.
        var resourceName = typeof(P0Migrations).Namespace + ".Sql." + fileName;

        // GetManifestResourceStream returns null when no resource has exactly this name. The
        // null-coalescing throw turns that into an InvalidOperationException that names both the
        // resource and the assembly. Because All() calls Read for every entry, one missing file
        // stops the whole migration list from being built. The message is formatted with
        // FormattableString.Invariant, so the current culture does not affect its text. The using
        // declaration disposes the stream when the method returns, including when ReadToEnd
        // throws.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                FormattableString.Invariant($"The migration resource '{resourceName}' is missing from {assembly.GetName().Name}. A migration set that lost one silently would create a datastore missing a table, and the first sign of it would be a failed sale."));
        // With no encoding given, StreamReader reads the resource as UTF-8 and detects a byte
        // order mark, so a leading BOM in a SQL file is not part of the returned text. Disposing
        // the reader at the end of the method also disposes the stream underneath it.
        using var reader = new StreamReader(stream);
        // ReadToEnd returns the file's whole content as one string with no trimming or line-ending
        // changes. The SQL therefore reaches Migration exactly as the resource stores it. An empty
        // resource gives an empty string, not an exception.
        return reader.ReadToEnd();
    }
}
