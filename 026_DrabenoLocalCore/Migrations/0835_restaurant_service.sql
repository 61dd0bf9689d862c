-- Restoran servisi: adisyon birleştirme günlüğü (geri alma için), bekleme listesi, sadakat puanı ayarı ve
-- defteri; iptal/ikram sebeplerinin silinmesi ve sürümü, değişiklik günlüğünün sıra numarası, kalem
-- iskontosu, mutfak fişinin tur notu; şubenin masa varsayılanları, yönetici onayı ve paket fişi bayrakları.

-- Birleştirmede taşınan kalem/ödeme/düzeltme kimlikleri ve öncesi/sonrası tutarlar; geri alınınca reversed_at.
CREATE TABLE restaurant_check_merge_log (
    id                               TEXT PRIMARY KEY,
    operation_id                     TEXT,
    tenant_id                        TEXT NOT NULL,
    branch_id                        TEXT NOT NULL,
    source_check_id                  TEXT NOT NULL,
    destination_check_id             TEXT NOT NULL,
    source_table_id                  TEXT,
    destination_table_id             TEXT,
    moved_line_ids_json              TEXT NOT NULL,
    moved_payment_ids_json           TEXT NOT NULL,
    moved_adjustment_ids_json        TEXT NOT NULL,
    destination_max_line_no_before   BIGINT NOT NULL,
    destination_payment_count_before BIGINT NOT NULL,
    totals_before_json               TEXT,
    totals_after_json                TEXT,
    performed_by_user_id             TEXT,
    terminal_id                      TEXT,
    created_at                       TIMESTAMPTZ NOT NULL,
    reversed_at                      TIMESTAMPTZ,
    reversed_by_user_id              TEXT
);
CREATE INDEX ix_restaurant_check_merge_log_destination ON restaurant_check_merge_log (destination_check_id);

CREATE TABLE restaurant_waitlist (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT NOT NULL,
    customer_name        TEXT NOT NULL,
    customer_phone       TEXT,
    party_size           BIGINT NOT NULL,
    status               TEXT NOT NULL,
    quoted_wait_minutes  BIGINT,
    note                 TEXT,
    created_by_user_id   TEXT,
    created_at           TIMESTAMPTZ NOT NULL,
    updated_at           TIMESTAMPTZ NOT NULL,
    seated_at            TIMESTAMPTZ
);
CREATE INDEX ix_restaurant_waitlist_branch ON restaurant_waitlist (tenant_id, branch_id, status);

-- Restoran sadakat puanı: kiracı başına ayar; Earn/Redeem/Adjust hareketleri (bakiye = toplam).
CREATE TABLE loyalty_settings (
    tenant_id           TEXT PRIMARY KEY,
    is_enabled          INTEGER NOT NULL DEFAULT 0,
    points_per_hundred  BIGINT NOT NULL DEFAULT 0,
    kurus_per_point     BIGINT NOT NULL DEFAULT 0,
    updated_at          TIMESTAMPTZ NOT NULL
);

CREATE TABLE loyalty_ledger (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    customer_id  TEXT NOT NULL,
    points       BIGINT NOT NULL,
    kind         TEXT NOT NULL,
    sale_id      TEXT,
    check_id     TEXT,
    note         TEXT,
    created_at   TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_loyalty_ledger_customer ON loyalty_ledger (tenant_id, customer_id);
CREATE INDEX ix_loyalty_ledger_sale ON loyalty_ledger (tenant_id, sale_id);

ALTER TABLE restaurant_cancel_reasons ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE restaurant_cancel_reasons ADD COLUMN deleted_at TIMESTAMPTZ;
ALTER TABLE restaurant_ikram_reasons ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE restaurant_ikram_reasons ADD COLUMN deleted_at TIMESTAMPTZ;

ALTER TABLE restaurant_check_lines ADD COLUMN discount_amount BIGINT NOT NULL DEFAULT 0;

ALTER TABLE kitchen_tickets ADD COLUMN round_note TEXT;

ALTER TABLE branch_restaurant_settings ADD COLUMN default_table_capacity BIGINT NOT NULL DEFAULT 4;
ALTER TABLE branch_restaurant_settings ADD COLUMN default_table_type TEXT NOT NULL DEFAULT 'STANDARD';
ALTER TABLE branch_restaurant_settings ADD COLUMN default_table_shape TEXT NOT NULL DEFAULT 'square';
ALTER TABLE branch_restaurant_settings ADD COLUMN default_table_width DOUBLE PRECISION NOT NULL DEFAULT 96;
ALTER TABLE branch_restaurant_settings ADD COLUMN default_table_height DOUBLE PRECISION NOT NULL DEFAULT 96;
ALTER TABLE branch_restaurant_settings ADD COLUMN require_manager_for_discount INTEGER NOT NULL DEFAULT 0;
ALTER TABLE branch_restaurant_settings ADD COLUMN discount_authorization_threshold BIGINT;
ALTER TABLE branch_restaurant_settings ADD COLUMN require_manager_for_sent_line_void INTEGER NOT NULL DEFAULT 1;
ALTER TABLE branch_restaurant_settings ADD COLUMN delivery_sale_receipt_print_enabled INTEGER;
ALTER TABLE branch_restaurant_settings ADD COLUMN packing_slip_return_barcode_enabled INTEGER;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0835_restaurant_service', CURRENT_TIMESTAMP);
