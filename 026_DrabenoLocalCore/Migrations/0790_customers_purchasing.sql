-- Paket servis müşterileri (Customers): Excel içe/dışa aktarma e-posta, not, adres başlığı ve tarifini okur/yazar.
ALTER TABLE customers ADD COLUMN email TEXT;
ALTER TABLE customers ADD COLUMN notes TEXT;
ALTER TABLE customer_addresses ADD COLUMN title TEXT;
ALTER TABLE customer_addresses ADD COLUMN description TEXT;

-- Alış faturası (Purchasing): başlık ve satırlar; stok hareketi, cari ve kasa kayıtları kendi tablolarında.
CREATE TABLE alis_faturasi (
    id                 TEXT PRIMARY KEY,
    tenant_id          TEXT NOT NULL,
    branch_id          TEXT NOT NULL,
    terminal_id        TEXT,
    user_id            TEXT,
    tedarikci_cari_id  TEXT NOT NULL,
    tarih              TEXT NOT NULL,
    belge_no           TEXT,
    odeme_yontemi      TEXT NOT NULL,
    matrah_kurus       BIGINT NOT NULL,
    kdv_kurus          BIGINT NOT NULL,
    iskonto_kurus      BIGINT NOT NULL DEFAULT 0,
    toplam_kurus       BIGINT NOT NULL,
    aciklama           TEXT,
    is_active          INTEGER NOT NULL DEFAULT 1,
    idempotency_key    TEXT,
    purchase_order_id  TEXT,
    created_at         TIMESTAMPTZ NOT NULL,
    updated_at         TIMESTAMPTZ NOT NULL,
    row_version        BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_alis_faturasi_tenant_tarih ON alis_faturasi (tenant_id, tarih);

CREATE TABLE alis_faturasi_satiri (
    id                      TEXT PRIMARY KEY,
    fatura_id               TEXT NOT NULL,
    tenant_id               TEXT NOT NULL,
    line_no                 INTEGER NOT NULL,
    product_id              TEXT NOT NULL,
    variant_id              TEXT NOT NULL DEFAULT '',
    product_name            TEXT,
    miktar                  BIGINT NOT NULL,
    birim                   TEXT,
    birim_maliyet_kurus     BIGINT NOT NULL,
    kdv_orani_bp            BIGINT NOT NULL,
    satir_matrah_kurus      BIGINT NOT NULL,
    satir_kdv_kurus         BIGINT NOT NULL,
    satir_tutar_kurus       BIGINT NOT NULL,
    purchase_order_line_id  TEXT,
    stok_islendi            INTEGER NOT NULL DEFAULT 1,
    created_at              TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_alis_faturasi_satiri_fatura ON alis_faturasi_satiri (fatura_id);

-- Ofis belgeleri (CloudSync komutları yazar): alış faturası iptali, ofisten işlenmiş belgeyi tanır.
CREATE TABLE office_documents (
    document_id  TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    doc_no       TEXT,
    state        TEXT NOT NULL,
    reason       TEXT,
    created_at   TIMESTAMPTZ NOT NULL
);

-- Stok sayımı (Warehouses): raf kapsamlı sayım ürünün raf yerini okur.
ALTER TABLE products ADD COLUMN shelf_location TEXT;

-- Stok sayımı (Warehouses): sayım oturumu ve dondurulan satırları.
CREATE TABLE stock_counts (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT NOT NULL,
    warehouse_id     TEXT NOT NULL,
    document_no      TEXT NOT NULL,
    status           TEXT NOT NULL,
    scope_kind       TEXT NOT NULL,
    scope_ref        TEXT,
    note             TEXT,
    created_by       TEXT,
    counted_by       TEXT,
    approved_by      TEXT,
    idempotency_key  TEXT,
    frozen_at        TIMESTAMPTZ,
    approved_at      TIMESTAMPTZ,
    applied_at       TIMESTAMPTZ,
    cancelled_at     TIMESTAMPTZ,
    created_at       TIMESTAMPTZ NOT NULL,
    updated_at       TIMESTAMPTZ NOT NULL,
    row_version      BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_stock_counts_branch ON stock_counts (tenant_id, branch_id, warehouse_id, status);

CREATE TABLE stock_count_lines (
    id                       TEXT PRIMARY KEY,
    count_id                 TEXT NOT NULL,
    line_no                  INTEGER NOT NULL,
    product_id               TEXT NOT NULL,
    variant_id               TEXT NOT NULL DEFAULT '',
    expected_quantity        BIGINT NOT NULL,
    counted_quantity         BIGINT,
    second_counted_quantity  BIGINT,
    variance_quantity        BIGINT,
    variance_cost            BIGINT,
    unit                     TEXT,
    unit_cost                BIGINT NOT NULL DEFAULT 0,
    counted_at               TIMESTAMPTZ,
    counted_by               TEXT
);
CREATE INDEX ix_stock_count_lines_count ON stock_count_lines (count_id);

-- Depolar/şubeler arası stok transferi (Warehouses): belge ve satırları.
CREATE TABLE stock_transfers (
    id                    TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT NOT NULL,
    from_warehouse_id     TEXT NOT NULL,
    to_branch_id          TEXT NOT NULL,
    to_warehouse_id       TEXT NOT NULL,
    transit_warehouse_id  TEXT,
    document_no           TEXT NOT NULL,
    kind                  TEXT NOT NULL,
    status                TEXT NOT NULL,
    note                  TEXT,
    created_by            TEXT,
    shipped_by            TEXT,
    received_by           TEXT,
    cancelled_by          TEXT,
    idempotency_key       TEXT,
    shipped_at            TIMESTAMPTZ,
    received_at           TIMESTAMPTZ,
    cancelled_at          TIMESTAMPTZ,
    created_at            TIMESTAMPTZ NOT NULL,
    updated_at            TIMESTAMPTZ NOT NULL,
    row_version           BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_stock_transfers_branch ON stock_transfers (tenant_id, branch_id, status);

CREATE TABLE stock_transfer_lines (
    id                 TEXT PRIMARY KEY,
    transfer_id        TEXT NOT NULL,
    line_no            INTEGER NOT NULL,
    product_id         TEXT NOT NULL,
    variant_id         TEXT NOT NULL DEFAULT '',
    quantity           BIGINT NOT NULL,
    received_quantity  BIGINT,
    unit               TEXT,
    unit_cost          BIGINT NOT NULL DEFAULT 0,
    created_at         TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_stock_transfer_lines_transfer ON stock_transfer_lines (transfer_id);

-- Pro cari (ProCari): kiracı ayarı, indirim kuralları (kademe/şube/kapsam), üyelikler ve satışa uygulanan indirim.
CREATE TABLE pro_cari_settings (
    tenant_id           TEXT PRIMARY KEY,
    enabled             INTEGER NOT NULL DEFAULT 0,
    updated_at          TIMESTAMPTZ NOT NULL,
    updated_by_user_id  TEXT
);

CREATE TABLE pro_cari_rules (
    id                        TEXT PRIMARY KEY,
    tenant_id                 TEXT NOT NULL,
    name                      TEXT NOT NULL,
    description               TEXT,
    is_active                 INTEGER NOT NULL DEFAULT 1,
    model                     TEXT NOT NULL,
    discount_type             TEXT NOT NULL,
    discount_value            BIGINT NOT NULL DEFAULT 0,
    progression_step          BIGINT NOT NULL DEFAULT 0,
    progression_cap           BIGINT,
    minimum_order_amount      BIGINT NOT NULL DEFAULT 0,
    minimum_order_count       BIGINT NOT NULL DEFAULT 0,
    maximum_discount_amount   BIGINT,
    maximum_discount_rate_bp  BIGINT,
    stacking_policy           TEXT NOT NULL,
    reset_policy              TEXT NOT NULL,
    reset_inactivity_days     INTEGER,
    reset_anchor_at           TIMESTAMPTZ,
    spend_period              TEXT NOT NULL,
    spend_period_from         TIMESTAMPTZ,
    spend_period_until        TIMESTAMPTZ,
    valid_from                TIMESTAMPTZ,
    valid_until               TIMESTAMPTZ,
    channels                  TEXT,
    branch_scope              TEXT NOT NULL,
    product_scope             TEXT NOT NULL,
    priority                  INTEGER NOT NULL DEFAULT 0,
    deleted_at                TIMESTAMPTZ,
    created_at                TIMESTAMPTZ NOT NULL,
    created_by_user_id        TEXT,
    updated_at                TIMESTAMPTZ NOT NULL,
    updated_by_user_id        TEXT,
    row_version               BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_pro_cari_rules_tenant ON pro_cari_rules (tenant_id);

CREATE TABLE pro_cari_rule_tiers (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT NOT NULL,
    rule_id         TEXT NOT NULL,
    threshold_from  BIGINT NOT NULL,
    discount_type   TEXT NOT NULL,
    discount_value  BIGINT NOT NULL,
    created_at      TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_pro_cari_rule_tiers_rule ON pro_cari_rule_tiers (tenant_id, rule_id);

CREATE TABLE pro_cari_rule_branches (
    rule_id    TEXT NOT NULL,
    branch_id  TEXT NOT NULL,
    tenant_id  TEXT NOT NULL,
    PRIMARY KEY (rule_id, branch_id)
);

CREATE TABLE pro_cari_rule_scopes (
    id          TEXT PRIMARY KEY,
    tenant_id   TEXT NOT NULL,
    rule_id     TEXT NOT NULL,
    scope_type  TEXT NOT NULL,
    scope_id    TEXT NOT NULL,
    mode        TEXT NOT NULL,
    created_at  TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_pro_cari_rule_scopes_rule ON pro_cari_rule_scopes (tenant_id, rule_id);

CREATE TABLE pro_cari_memberships (
    id                  TEXT PRIMARY KEY,
    tenant_id           TEXT NOT NULL,
    cari_id             TEXT NOT NULL,
    rule_id             TEXT NOT NULL,
    status              TEXT NOT NULL,
    started_at          TIMESTAMPTZ NOT NULL,
    progression_from    TIMESTAMPTZ,
    ended_at            TIMESTAMPTZ,
    ended_by_user_id    TEXT,
    end_reason          TEXT,
    created_at          TIMESTAMPTZ NOT NULL,
    created_by_user_id  TEXT,
    row_version         BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_pro_cari_memberships_cari ON pro_cari_memberships (tenant_id, cari_id, status);

CREATE TABLE sale_pro_cari_discounts (
    sale_id               TEXT PRIMARY KEY,
    tenant_id             TEXT NOT NULL,
    branch_id             TEXT,
    cari_id               TEXT NOT NULL,
    membership_id         TEXT,
    rule_id               TEXT,
    rule_name             TEXT,
    model                 TEXT,
    discount_type         TEXT,
    applied_value         BIGINT,
    discount_amount       BIGINT NOT NULL DEFAULT 0,
    calculated_amount     BIGINT,
    eligible_base_amount  BIGINT,
    subtotal_amount       BIGINT,
    order_number          BIGINT,
    stacking_policy       TEXT,
    override_kind         TEXT,
    override_by_user_id   TEXT,
    override_reason       TEXT,
    rule_snapshot         TEXT,
    calculation           TEXT,
    created_at            TIMESTAMPTZ NOT NULL
);

-- Personel devam takibi (Attendance): çalışanlar, vardiya şablonları/atamaları, oturum/mola/olay kayıtları,
-- düzeltmeler, izinler, personel terminalleri ve şube ayarları.
CREATE TABLE employees (
    id                         TEXT PRIMARY KEY,
    tenant_id                  TEXT NOT NULL,
    branch_id                  TEXT,
    user_id                    TEXT,
    employee_no                TEXT,
    first_name                 TEXT NOT NULL,
    last_name                  TEXT NOT NULL,
    phone                      TEXT,
    email                      TEXT,
    job_title                  TEXT,
    department                 TEXT,
    default_shift_template_id  TEXT,
    hourly_wage_minor          BIGINT,
    monthly_wage_minor         BIGINT,
    overtime_multiplier_bp     INTEGER,
    hired_at                   TEXT,
    terminated_at              TIMESTAMPTZ,
    allowed_terminal_ids       TEXT,
    is_active                  INTEGER NOT NULL DEFAULT 1,
    pin_hash                   TEXT,
    pin_lookup                 TEXT,
    note                       TEXT,
    deleted_at                 TIMESTAMPTZ,
    created_at                 TIMESTAMPTZ NOT NULL,
    updated_at                 TIMESTAMPTZ NOT NULL,
    row_version                BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_employees_pin ON employees (tenant_id, pin_lookup);

CREATE TABLE attendance_shift_templates (
    id                TEXT PRIMARY KEY,
    tenant_id         TEXT NOT NULL,
    branch_id         TEXT,
    name              TEXT NOT NULL,
    start_time        TEXT NOT NULL,
    end_time          TEXT NOT NULL,
    crosses_midnight  INTEGER NOT NULL DEFAULT 0,
    break_minutes     INTEGER NOT NULL DEFAULT 0,
    color             TEXT,
    is_active         INTEGER NOT NULL DEFAULT 1,
    deleted_at        TIMESTAMPTZ,
    created_at        TIMESTAMPTZ NOT NULL,
    updated_at        TIMESTAMPTZ NOT NULL,
    row_version       BIGINT NOT NULL DEFAULT 1
);

CREATE TABLE employee_shifts (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    employee_id            TEXT NOT NULL,
    shift_template_id      TEXT,
    work_date              TEXT NOT NULL,
    planned_start_at       TIMESTAMPTZ NOT NULL,
    planned_end_at         TIMESTAMPTZ NOT NULL,
    planned_break_minutes  INTEGER NOT NULL DEFAULT 0,
    note                   TEXT,
    deleted_at             TIMESTAMPTZ,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_employee_shifts_employee ON employee_shifts (tenant_id, employee_id, work_date);

CREATE TABLE attendance_sessions (
    id                     TEXT PRIMARY KEY,
    tenant_id              TEXT NOT NULL,
    branch_id              TEXT NOT NULL,
    employee_id            TEXT NOT NULL,
    employee_shift_id      TEXT,
    work_date              TEXT NOT NULL,
    clock_in_at            TIMESTAMPTZ NOT NULL,
    clock_out_at           TIMESTAMPTZ,
    status                 TEXT NOT NULL,
    work_state             TEXT NOT NULL,
    gross_minutes          INTEGER NOT NULL DEFAULT 0,
    net_minutes            INTEGER NOT NULL DEFAULT 0,
    unpaid_break_minutes   INTEGER NOT NULL DEFAULT 0,
    paid_break_minutes     INTEGER NOT NULL DEFAULT 0,
    late_minutes           INTEGER NOT NULL DEFAULT 0,
    early_arrival_minutes  INTEGER NOT NULL DEFAULT 0,
    early_leave_minutes    INTEGER NOT NULL DEFAULT 0,
    overtime_minutes       INTEGER NOT NULL DEFAULT 0,
    has_anomaly            INTEGER NOT NULL DEFAULT 0,
    source                 TEXT NOT NULL,
    deleted_at             TIMESTAMPTZ,
    created_at             TIMESTAMPTZ NOT NULL,
    updated_at             TIMESTAMPTZ NOT NULL,
    row_version            BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_attendance_sessions_employee ON attendance_sessions (tenant_id, employee_id, status);

CREATE TABLE attendance_breaks (
    id              TEXT PRIMARY KEY,
    tenant_id       TEXT NOT NULL,
    branch_id       TEXT NOT NULL,
    employee_id     TEXT NOT NULL,
    session_id      TEXT NOT NULL,
    break_type      TEXT NOT NULL,
    start_at        TIMESTAMPTZ NOT NULL,
    end_at          TIMESTAMPTZ,
    minutes         INTEGER,
    start_event_id  TEXT,
    end_event_id    TEXT,
    is_voided       INTEGER NOT NULL DEFAULT 0,
    created_at      TIMESTAMPTZ NOT NULL,
    updated_at      TIMESTAMPTZ NOT NULL,
    row_version     BIGINT NOT NULL DEFAULT 1
);
CREATE INDEX ix_attendance_breaks_session ON attendance_breaks (session_id);

CREATE TABLE attendance_events (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT NOT NULL,
    employee_id      TEXT NOT NULL,
    session_id       TEXT,
    event_type       TEXT NOT NULL,
    event_time       TIMESTAMPTZ NOT NULL,
    device_time      TIMESTAMPTZ,
    terminal_id      TEXT,
    source           TEXT NOT NULL,
    time_anomaly     INTEGER NOT NULL DEFAULT 0,
    idempotency_key  TEXT,
    is_voided        INTEGER NOT NULL DEFAULT 0,
    created_by       TEXT,
    created_at       TIMESTAMPTZ NOT NULL
);
CREATE INDEX ix_attendance_events_employee ON attendance_events (tenant_id, employee_id, event_time);

CREATE TABLE attendance_adjustments (
    id               TEXT PRIMARY KEY,
    tenant_id        TEXT NOT NULL,
    branch_id        TEXT NOT NULL,
    employee_id      TEXT NOT NULL,
    session_id       TEXT,
    adjustment_type  TEXT NOT NULL,
    old_value        TEXT,
    new_value        TEXT,
    reason_code      TEXT,
    reason_note      TEXT,
    adjusted_by      TEXT,
    created_at       TIMESTAMPTZ NOT NULL
);

CREATE TABLE leave_records (
    id           TEXT PRIMARY KEY,
    tenant_id    TEXT NOT NULL,
    branch_id    TEXT,
    employee_id  TEXT NOT NULL,
    leave_type   TEXT NOT NULL,
    start_date   TEXT NOT NULL,
    end_date     TEXT NOT NULL,
    is_paid      INTEGER NOT NULL DEFAULT 0,
    note         TEXT,
    created_by   TEXT,
    deleted_at   TIMESTAMPTZ,
    created_at   TIMESTAMPTZ NOT NULL,
    updated_at   TIMESTAMPTZ NOT NULL
);

CREATE TABLE staff_terminals (
    id             TEXT PRIMARY KEY,
    tenant_id      TEXT NOT NULL,
    branch_id      TEXT NOT NULL,
    name           TEXT NOT NULL,
    terminal_type  TEXT NOT NULL,
    is_active      INTEGER NOT NULL DEFAULT 1,
    last_seen_at   TIMESTAMPTZ,
    created_at     TIMESTAMPTZ NOT NULL,
    updated_at     TIMESTAMPTZ NOT NULL
);

CREATE TABLE branch_attendance_settings (
    branch_id                         TEXT PRIMARY KEY,
    attendance_enabled                INTEGER NOT NULL,
    break_tracking_enabled            INTEGER NOT NULL,
    pin_length                        INTEGER NOT NULL,
    late_tolerance_minutes            INTEGER NOT NULL,
    early_arrival_tolerance_minutes   INTEGER NOT NULL,
    early_arrival_counts_as_overtime  INTEGER NOT NULL,
    auto_overtime_after_shift         INTEGER NOT NULL,
    min_overtime_minutes              INTEGER NOT NULL,
    count_pre_shift_work              INTEGER NOT NULL,
    count_post_shift_work             INTEGER NOT NULL,
    unpaid_break_deducts_net          INTEGER NOT NULL,
    break_limit_minutes               INTEGER,
    auto_close_break_on_clock_out     INTEGER NOT NULL,
    missing_clock_out_alert           INTEGER NOT NULL,
    terminal_auto_lock_seconds        INTEGER NOT NULL,
    employee_can_view_own             INTEGER NOT NULL,
    kiosk_return_seconds              INTEGER NOT NULL,
    allow_cross_branch                INTEGER NOT NULL,
    sound_enabled                     INTEGER NOT NULL,
    max_failed_pin_attempts           INTEGER NOT NULL,
    pin_lockout_seconds               INTEGER NOT NULL,
    updated_at                        TIMESTAMPTZ NOT NULL
);

INSERT INTO schema_migrations (version, applied_at) VALUES ('0790_customers_purchasing', CURRENT_TIMESTAMP);
