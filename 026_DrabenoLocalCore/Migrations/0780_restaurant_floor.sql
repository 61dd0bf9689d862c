-- Masa ekranı (floor-state) ve garson kabiliyetleri: masa birleştirme grupları, rezervasyonlar ve
-- şube satış ayarlarının garson ekranının okuduğu bayrakları.

-- Masa birleştirme: birden çok masa tek grup; grup çözülünce satır Disbanded olarak kalır.
CREATE TABLE restaurant_table_groups (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    name                TEXT,
    primary_table_id    TEXT NOT NULL,
    status              TEXT NOT NULL,
    created_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    disbanded_at        TIMESTAMPTZ
);

CREATE TABLE restaurant_table_group_members (
    group_id    TEXT NOT NULL REFERENCES restaurant_table_groups (id),
    table_id    TEXT NOT NULL,
    created_at  TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (group_id, table_id)
);
CREATE INDEX ix_restaurant_table_group_members_table ON restaurant_table_group_members (table_id);

-- Rezervasyonlar: kasadan girilenler ve Super APP'ten gelenler (source/external_id/platform_state).
CREATE TABLE restaurant_reservations (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    branch_id           TEXT NOT NULL,
    table_id            TEXT,
    customer_name       TEXT NOT NULL,
    customer_phone      TEXT,
    party_size          BIGINT NOT NULL,
    reserved_at         TIMESTAMPTZ NOT NULL,
    duration_minutes    BIGINT NOT NULL DEFAULT 90,
    status              TEXT NOT NULL,
    note                TEXT,
    created_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    source              TEXT,
    external_id         TEXT,
    external_code       TEXT,
    approval            TEXT,
    platform_state      TEXT
);
CREATE INDEX ix_restaurant_reservations_branch ON restaurant_reservations (tenant_id, branch_id, reserved_at);

ALTER TABLE branch_sales_settings ADD COLUMN parked_sales_shared INTEGER NOT NULL DEFAULT 0;
ALTER TABLE branch_sales_settings ADD COLUMN quantity_strip_enabled INTEGER NOT NULL DEFAULT 1;
ALTER TABLE branch_sales_settings ADD COLUMN updated_at TIMESTAMPTZ;

INSERT INTO schema_migrations (version, applied_at) VALUES ('0780_restaurant_floor', CURRENT_TIMESTAMP);
