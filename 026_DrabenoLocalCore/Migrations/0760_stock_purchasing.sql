-- Kasa hesap yönetimi (Treasury) hesap kodunu, para birimini, banka bilgisini, durumunu ve sürümünü okur/yazar.
ALTER TABLE kasa_hesap ADD COLUMN kod TEXT;
ALTER TABLE kasa_hesap ADD COLUMN para_birimi TEXT NOT NULL DEFAULT 'TRY';
ALTER TABLE kasa_hesap ADD COLUMN banka_adi TEXT;
ALTER TABLE kasa_hesap ADD COLUMN hesap_no TEXT;
ALTER TABLE kasa_hesap ADD COLUMN iban TEXT;
ALTER TABLE kasa_hesap ADD COLUMN is_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE kasa_hesap ADD COLUMN updated_at TIMESTAMPTZ;
ALTER TABLE kasa_hesap ADD COLUMN row_version BIGINT NOT NULL DEFAULT 1;
ALTER TABLE kasa_odeme_yontemi_eslesme ADD COLUMN updated_at TIMESTAMPTZ;

-- Kasa transferleri (Treasury): iki kasa hesabı arası transfer başlığı; bacaklar kasa_hareket'te.
CREATE TABLE kasa_transfer (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    kaynak_hesap_id  TEXT NOT NULL,
    hedef_hesap_id   TEXT NOT NULL,
    tutar_kurus      BIGINT NOT NULL,
    tarih            TIMESTAMPTZ NOT NULL,
    aciklama         TEXT,
    durum            TEXT NOT NULL,
    idempotency_key  TEXT,
    actor_user_id    TEXT,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_kasa_transfer_tenant_tarih ON kasa_transfer (tenant_id, tarih);

-- Eğitim profili (Training): kullanıcı başına teklif durumu ve senaryo başına ilerleme önbelleği.
CREATE TABLE training_user_state (
    tenant_id             TEXT NOT NULL,
    user_id               TEXT NOT NULL,
    onboarding_status     TEXT NOT NULL,
    offer_eligible        INTEGER NOT NULL DEFAULT 1,
    offer_count           BIGINT NOT NULL DEFAULT 0,
    first_offered_at_utc  TEXT,
    decided_at_utc        TEXT,
    last_terminal_id      TEXT,
    updated_at_utc        TEXT NOT NULL,
    PRIMARY KEY (tenant_id, user_id)
);

CREATE TABLE training_progress (
    tenant_id           TEXT NOT NULL,
    user_id             TEXT NOT NULL,
    scenario_id         TEXT NOT NULL,
    track               TEXT NOT NULL,
    scenario_version    BIGINT NOT NULL,
    status              TEXT NOT NULL,
    current_step_id     TEXT,
    completed_step_ids  TEXT NOT NULL DEFAULT '[]',
    total_steps         BIGINT NOT NULL,
    attempt             BIGINT NOT NULL,
    ever_completed      INTEGER NOT NULL DEFAULT 0,
    started_at_utc      TEXT,
    completed_at_utc    TEXT,
    last_terminal_id    TEXT,
    updated_at_utc      TEXT NOT NULL,
    PRIMARY KEY (tenant_id, user_id, scenario_id)
);

-- Cari hareketleri (Cari defteri): satış, ödeme, gider ve alış faturası bacakları; düzeltme satırı hedefini taşır.
CREATE TABLE cari_hareket (
    id                   TEXT PRIMARY KEY,
    tenant_id            TEXT NOT NULL,
    branch_id            TEXT,
    terminal_id          TEXT,
    user_id              TEXT,
    cari_id              TEXT NOT NULL,
    tarih                TIMESTAMPTZ NOT NULL,
    yon                  TEXT NOT NULL,
    tutar_kurus          BIGINT NOT NULL,
    kaynak               TEXT NOT NULL,
    kaynak_id            TEXT,
    aciklama             TEXT,
    odeme_turu           TEXT,
    ters_kayit_hedef_id  TEXT,
    idempotency_key      TEXT,
    created_at           TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_cari_hareket_cari ON cari_hareket (cari_id);
CREATE INDEX ix_cari_hareket_kaynak ON cari_hareket (tenant_id, kaynak, kaynak_id);

-- Giderler (Gider): kategori ve gider kaydı; ödeme kasa/cari hareketi olarak da yazılır.
CREATE TABLE gider_kategori (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    ad           TEXT NOT NULL,
    is_active    INTEGER NOT NULL DEFAULT 1,
    row_version  BIGINT NOT NULL DEFAULT 1,
    created_at   TIMESTAMPTZ NOT NULL,
    updated_at   TIMESTAMPTZ NOT NULL
);

CREATE TABLE gider (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT,
    terminal_id        TEXT,
    user_id            TEXT,
    kategori_id        TEXT NOT NULL,
    tarih              TIMESTAMPTZ NOT NULL,
    tutar_kurus        BIGINT NOT NULL,
    kdv_orani          INTEGER NOT NULL DEFAULT 0,
    kdv_tutari_kurus   BIGINT NOT NULL DEFAULT 0,
    matrah_kurus       BIGINT NOT NULL DEFAULT 0,
    odeme_yontemi      TEXT NOT NULL,
    tedarikci_cari_id  TEXT,
    belge_no           TEXT,
    aciklama           TEXT,
    is_active          INTEGER NOT NULL DEFAULT 1,
    idempotency_key    TEXT,
    row_version        BIGINT NOT NULL DEFAULT 1,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_gider_tenant_tarih ON gider (tenant_id, tarih);

-- Satın alma siparişleri (Warehouses): taslak → gönderildi → kısmen/tamamen teslim alındı ya da iptal.
CREATE TABLE purchase_orders (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    branch_id         TEXT NOT NULL,
    warehouse_id      TEXT NOT NULL,
    supplier_cari_id  TEXT,
    document_no       TEXT NOT NULL,
    status            TEXT NOT NULL,
    expected_at       DATE,
    note              TEXT,
    created_by        TEXT,
    receipt_round     INTEGER NOT NULL DEFAULT 0,
    idempotency_key   TEXT,
    sent_at           TIMESTAMPTZ,
    received_at       TIMESTAMPTZ,
    cancelled_at      TIMESTAMPTZ,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL,
    row_version       BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_purchase_orders_branch ON purchase_orders (tenant_id, branch_id, status);

CREATE TABLE purchase_order_lines (
    id                 TEXT PRIMARY KEY,
    order_id           TEXT NOT NULL,
    line_no            INTEGER NOT NULL,
    product_id         TEXT NOT NULL,
    variant_id         TEXT NOT NULL DEFAULT '',
    quantity           BIGINT NOT NULL,
    received_quantity  BIGINT NOT NULL DEFAULT 0,
    unit               TEXT,
    unit_cost          BIGINT,
    vat_rate_bp        INTEGER NOT NULL DEFAULT 0,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_purchase_order_lines_order ON purchase_order_lines (order_id);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0760_stock_purchasing', CURRENT_TIMESTAMP);
