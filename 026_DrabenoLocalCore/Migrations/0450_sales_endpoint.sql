-- Satış uç noktası: kasa ekranı ayarları (pos_terminal_settings) satış, fiş, etiket ve hazırlama
-- akışlarının okuduğu sütunlarla tamamlanır; varsayılanlar PosTerminalSettingsRow ile aynıdır.

ALTER TABLE pos_terminal_settings ADD COLUMN tile_size TEXT NOT NULL DEFAULT 'medium';
ALTER TABLE pos_terminal_settings ADD COLUMN grid_columns INTEGER NOT NULL DEFAULT 3;
ALTER TABLE pos_terminal_settings ADD COLUMN customer_display_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_free_sizing_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_free_positioning_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_category_two_rows_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_grid_row_height INTEGER NOT NULL DEFAULT 96;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_tile_gap INTEGER NOT NULL DEFAULT 8;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_classic_visuals_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_tap_sound_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN cash_change_screen_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_show_stock_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN dark_theme_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN auto_print_parked_sale_ticket_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN ask_print_parked_sale_ticket_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN manual_price_entry_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN second_price_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN card_payment_confirm_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_grid_show_stock_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN quantity_decimal_places INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN mixed_weighing_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN retail_package_service_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_price_strip_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN quick_pick_reorder_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN misc_product_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN receipt_print_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN ask_print_receipt_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN reports_charts_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN cash_management_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN document_cancel_button_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN caller_id_notification_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN caller_id_presentation_mode TEXT NOT NULL DEFAULT 'POPUP';
ALTER TABLE pos_terminal_settings ADD COLUMN caller_id_popup_auto_open_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN customer_display_font_scale INTEGER NOT NULL DEFAULT 4;
ALTER TABLE pos_terminal_settings ADD COLUMN self_service_name_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN notification_sound_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN notification_toast_position TEXT NOT NULL DEFAULT 'BOTTOM_RIGHT';
ALTER TABLE pos_terminal_settings ADD COLUMN multi_barcode_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN self_service_queue_no_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN theme_mode TEXT NOT NULL DEFAULT 'LIGHT';
ALTER TABLE pos_terminal_settings ADD COLUMN print_group_lines_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN print_group_lines_account INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN print_group_lines_kitchen INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN print_group_lines_courier INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN print_group_lines_cancel INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN print_group_lines_info INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN print_group_lines_parked INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_printer_id TEXT;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_printer_kind TEXT;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_show_product_name INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_show_price INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_show_customer INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_show_qr INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_show_footer INTEGER NOT NULL DEFAULT 1;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_offset_x_mm NUMERIC NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_offset_y_mm NUMERIC NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_mode TEXT NOT NULL DEFAULT 'PER_LINE';
ALTER TABLE pos_terminal_settings ADD COLUMN sale_label_qr_content TEXT NOT NULL DEFAULT 'SALE_CODE';
ALTER TABLE pos_terminal_settings ADD COLUMN parked_sale_ticket_target TEXT NOT NULL DEFAULT 'RECEIPT';
ALTER TABLE pos_terminal_settings ADD COLUMN cancel_reason_prompt_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN parked_merge_confirm_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN parked_merge_button_enabled INTEGER NOT NULL DEFAULT 0;
ALTER TABLE pos_terminal_settings ADD COLUMN prep_label_timing TEXT NOT NULL DEFAULT 'ON_SEND';
ALTER TABLE pos_terminal_settings ADD COLUMN order_note_button_enabled INTEGER;
ALTER TABLE pos_terminal_settings ADD COLUMN quantity_tap_dialog_enabled INTEGER NOT NULL DEFAULT 1;

-- Perakende paket siparişleri (RetailPackageOrderService): satış kapanışta bu siparişten oluşur;
-- satış akışı, fiş ve hazırlama işleri satışın bağlı paket siparişini buradan okur.
CREATE TABLE IF NOT EXISTS retail_package_orders (
    id                         TEXT PRIMARY KEY,
    tenant_id                  TEXT NOT NULL,
    branch_id                  TEXT NOT NULL,
    terminal_id                TEXT NOT NULL,
    shift_id                   TEXT,
    user_id                    TEXT NOT NULL,
    warehouse_id               TEXT,
    declared_method            TEXT NOT NULL,
    declared_tendered_amount   BIGINT,
    status                     TEXT NOT NULL,
    subtotal_net               BIGINT NOT NULL DEFAULT 0,
    total_vat                  BIGINT NOT NULL DEFAULT 0,
    total_discount             BIGINT NOT NULL DEFAULT 0,
    grand_total                BIGINT NOT NULL DEFAULT 0,
    currency                   TEXT NOT NULL DEFAULT 'TRY',
    note                       TEXT,
    order_note                 TEXT,
    customer_id                TEXT,
    cari_id                    TEXT,
    customer_name_snapshot     TEXT,
    customer_phone_snapshot    TEXT,
    delivery_address_snapshot  TEXT,
    cashier_name_snapshot      TEXT,
    sale_id                    TEXT,
    settled_at_order           INTEGER NOT NULL DEFAULT 0,
    closed_at                  TIMESTAMPTZ,
    closed_by_user_id          TEXT,
    cancelled_at               TIMESTAMPTZ,
    cancelled_by_user_id       TEXT,
    created_at                 TIMESTAMPTZ NOT NULL,
    updated_at                 TIMESTAMPTZ NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_retail_package_orders_sale ON retail_package_orders (tenant_id, sale_id);

CREATE TABLE IF NOT EXISTS retail_package_order_lines (
    id                      TEXT PRIMARY KEY,
    package_order_id        TEXT NOT NULL REFERENCES retail_package_orders (id),
    line_no                 INTEGER NOT NULL,
    product_id              TEXT NOT NULL,
    variant_id              TEXT NOT NULL DEFAULT '',
    product_name            TEXT NOT NULL,
    quantity                BIGINT NOT NULL,
    unit                    TEXT NOT NULL,
    unit_price              BIGINT NOT NULL,
    vat_rate_bp             INTEGER NOT NULL,
    tax_mode                TEXT NOT NULL,
    discount_amount         BIGINT NOT NULL DEFAULT 0,
    line_net                BIGINT NOT NULL,
    vat_amount              BIGINT NOT NULL,
    line_total              BIGINT NOT NULL,
    source_barcode          TEXT,
    category_name_snapshot  TEXT,
    ikram_amount            BIGINT NOT NULL DEFAULT 0,
    ikram_reason            TEXT,
    note                    TEXT,
    created_at              TIMESTAMPTZ NOT NULL
);

-- Satır seçenekleri (SalesService satış satırının seçtiği modifier seçeneklerini yazar).
CREATE TABLE IF NOT EXISTS sale_line_modifiers (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    sale_line_id  TEXT NOT NULL,
    option_id     TEXT NOT NULL,
    count         INTEGER NOT NULL DEFAULT 1,
    created_at    TIMESTAMPTZ NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_sale_line_modifiers_line ON sale_line_modifiers (sale_line_id);

-- İade satırları: satış ayrıntısı (/sales/{saleId}/detail) satırların iade edilen miktarını buradan okur
-- (iadeler 0440'ta).
CREATE TABLE IF NOT EXISTS return_lines (
    id                     TEXT PRIMARY KEY,
    return_id              TEXT NOT NULL REFERENCES returns (id),
    original_sale_line_id  TEXT NOT NULL,
    product_id             TEXT NOT NULL,
    variant_id             TEXT NOT NULL DEFAULT '',
    returned_quantity      BIGINT NOT NULL,
    unit_price             BIGINT NOT NULL,
    total_amount           BIGINT NOT NULL,
    disposition            TEXT,
    created_at             TIMESTAMPTZ NOT NULL
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0450_sales_endpoint', CURRENT_TIMESTAMP);
