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

INSERT INTO schema_migrations (version, applied_at) VALUES ('0770_callerid_central_catalog', CURRENT_TIMESTAMP);
