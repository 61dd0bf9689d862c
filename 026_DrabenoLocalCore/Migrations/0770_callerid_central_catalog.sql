-- Fiyat kampanyaları (Catalog/Campaigns): kiracı bazlı açma/kapama ayarı, kampanya başlığı ve
-- kampanyanın şube/ürün/varyant hedef satırları (uygulama öncesi fiyat, uygulanan fiyat, çakışma notu).

CREATE TABLE price_campaign_settings (
    tenant_id                 TEXT PRIMARY KEY,
    campaign_pricing_enabled  INTEGER NOT NULL DEFAULT 0,
    updated_at                TIMESTAMPTZ NOT NULL,
    updated_by_user_id        TEXT
);

CREATE TABLE price_campaigns (
    id            TEXT PRIMARY KEY,
    tenant_id     TEXT NOT NULL,
    branch_id     TEXT,
    name          TEXT NOT NULL,
    kind          TEXT NOT NULL,
    value         BIGINT NOT NULL,
    starts_at     TIMESTAMPTZ NOT NULL,
    ends_at       TIMESTAMPTZ NOT NULL,
    status        TEXT NOT NULL,
    created_at    TIMESTAMPTZ NOT NULL,
    created_by    TEXT,
    updated_at    TIMESTAMPTZ NOT NULL,
    updated_by    TEXT,
    activated_at  TIMESTAMPTZ,
    ended_at      TIMESTAMPTZ,
    cancelled_at  TIMESTAMPTZ,
    cancelled_by  TEXT,
    row_version   BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_price_campaigns_tenant_status ON price_campaigns (tenant_id, status);

CREATE TABLE price_campaign_items (
    id                             TEXT PRIMARY KEY,
    tenant_id                      TEXT NOT NULL,
    campaign_id                    TEXT NOT NULL,
    product_id                     TEXT NOT NULL,
    variant_id                     TEXT,
    branch_id                      TEXT NOT NULL,
    fixed_price                    BIGINT,
    pre_campaign_price             BIGINT,
    applied_price                  BIGINT,
    pre_campaign_had_branch_price  INTEGER,
    applied_at                     TIMESTAMPTZ,
    reverted_at                    TIMESTAMPTZ,
    conflict_at                    TIMESTAMPTZ,
    conflict_note                  TEXT,
    created_at                     TIMESTAMPTZ NOT NULL,
    updated_at                     TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_price_campaign_items_campaign ON price_campaign_items (campaign_id);
CREATE INDEX ix_price_campaign_items_target ON price_campaign_items (tenant_id, product_id, branch_id);

-- Sektör hazır paketleri (SectorTemplates): uygulama kaydı ve paketin oluşturduğu öğeler (kasa
-- kısayolları pos_shortcuts'a yazılır: 0740). Import'un kategori eklemesindeki ON CONFLICT (tenant_id, name_normalized) için eşleşen tekil indeks.

CREATE TABLE starter_pack_applications (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    pack_key            TEXT NOT NULL,
    pack_version        TEXT,
    pack_kind           TEXT NOT NULL DEFAULT 'starter',
    status              TEXT NOT NULL,
    applied_by_user_id  TEXT,
    branch_id           TEXT,
    terminal_id         TEXT,
    applied_at          TIMESTAMPTZ,
    started_at          TIMESTAMPTZ,
    completed_at        TIMESTAMPTZ,
    removed_at          TIMESTAMPTZ,
    categories_created  INTEGER NOT NULL DEFAULT 0,
    categories_skipped  INTEGER NOT NULL DEFAULT 0,
    products_created    INTEGER NOT NULL DEFAULT 0,
    products_skipped    INTEGER NOT NULL DEFAULT 0,
    shortcuts_created   INTEGER NOT NULL DEFAULT 0,
    shortcuts_skipped   INTEGER NOT NULL DEFAULT 0,
    images_copied       INTEGER NOT NULL DEFAULT 0,
    warnings_count      INTEGER NOT NULL DEFAULT 0,
    errors_count        INTEGER NOT NULL DEFAULT 0,
    error_message       TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    row_version         BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_starter_pack_applications_pack ON starter_pack_applications (tenant_id, pack_key);

CREATE TABLE starter_pack_items (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    application_id    TEXT NOT NULL,
    template_id       TEXT NOT NULL,
    template_version  TEXT,
    item_type         TEXT NOT NULL,
    item_key          TEXT NOT NULL,
    branch_id         TEXT,
    terminal_id       TEXT,
    entity_id         TEXT NOT NULL,
    content_hash      TEXT,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_starter_pack_items_template ON starter_pack_items (tenant_id, template_id, item_type, item_key);

CREATE UNIQUE INDEX IF NOT EXISTS ux_categories_tenant_name_normalized
    ON categories (tenant_id, name_normalized) WHERE deleted_at IS NULL AND name_normalized IS NOT NULL;

-- Arayan numara (CallerId): Android/sabit hat cihazları, tek kullanımlık eşleştirme kodları (yalnız
-- özetleri), kiracı bazlı ana anahtar ve sabit hat (CIDShow) ayarı.

CREATE TABLE caller_id_devices (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    installation_id  TEXT,
    device_name      TEXT,
    device_model     TEXT,
    app_version      TEXT,
    device_kind      TEXT NOT NULL DEFAULT 'android',
    token_hash       TEXT NOT NULL,
    is_active        INTEGER NOT NULL DEFAULT 1,
    last_seen_at     TIMESTAMPTZ,
    last_seen_ip     TEXT,
    last_call_at     TIMESTAMPTZ,
    last_call_phone  TEXT,
    created_at       TIMESTAMPTZ NOT NULL,
    revoked_at       TIMESTAMPTZ
);
CREATE INDEX ix_caller_id_devices_tenant ON caller_id_devices (tenant_id, installation_id);

CREATE TABLE caller_id_pairings (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    code_hash           TEXT NOT NULL UNIQUE,
    expires_at          TIMESTAMPTZ NOT NULL,
    created_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    consumed_at         TIMESTAMPTZ,
    consumed_device_id  TEXT
);

CREATE TABLE caller_id_settings (
    tenant_id           TEXT PRIMARY KEY,
    master_enabled      BOOLEAN NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    updated_by_user_id  TEXT
);

CREATE TABLE caller_id_landline_settings (
    tenant_id           TEXT PRIMARY KEY,
    enabled             INTEGER NOT NULL DEFAULT 0,
    installation_id     TEXT,
    updated_at          TIMESTAMPTZ NOT NULL,
    updated_by_user_id  TEXT
);

-- Merkez katalog (CentralCatalog): ürün alanı önerileri (ad/KDV/birim; onay veya ret), barkod başına
-- gönderilen gözlem defteri ve kiracı bazlı iş durumu (değişiklik imleci, filigran).

CREATE TABLE catalog_suggestions (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    product_id          TEXT NOT NULL,
    central_product_id  TEXT,
    field               TEXT NOT NULL,
    current_value       TEXT,
    suggested_value     TEXT,
    catalog_version     BIGINT,
    status              TEXT NOT NULL,
    decided_at          TIMESTAMPTZ,
    decided_by_user_id  TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    updated_at          TIMESTAMPTZ NOT NULL,
    UNIQUE (tenant_id, product_id, field)
);

CREATE TABLE catalog_contributions (
    barcode_id        TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    product_id        TEXT NOT NULL,
    state             TEXT NOT NULL,
    sent_row_version  BIGINT,
    skip_reason       TEXT,
    attempts          INTEGER NOT NULL DEFAULT 0,
    image_sha256      TEXT,
    updated_at        TIMESTAMPTZ NOT NULL
);

CREATE TABLE central_catalog_sync_state (
    tenant_id    TEXT NOT NULL,
    state_key    TEXT NOT NULL,
    state_value  TEXT,
    updated_at   TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (tenant_id, state_key)
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0770_callerid_central_catalog', CURRENT_TIMESTAMP);
