/*
 * Stand-in for the Inpos vendor's native inposext.dll (the ECR integration library that the 014
 * InposSidecar calls through InposNative.cs). Written from those DllImport declarations; it holds
 * one simulated Inpos M530 in memory: connection, ECR and sale state, the open sale's section
 * totals and payments, receipt and Z numbers, serial number and clock, and answers from that state.
 * Build (Linux): gcc -shared -fPIC -O2 -o inposext.dll.so inposext.c
 * The device serial comes from INPOSEXT_STUB_SERIAL (default IN5300000001).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { NoError, NotInitializedError, ConnectionError, NullArgumentError, InvalidArgumentError,
       MessageParsingError, InvalidEcrStateError, InvalidSaleStateError, InvalidOperationError };
enum { EcrIdle = 1, EcrLogin = 4, EcrSale = 5, EcrMainMenu = 7 };
enum { SsIdle = 0, SsWaitingForInput = 1, SsUndefinedSection = 12, SsInvalidAmount = 14 };
enum { PayCreditCard = 0, PayCash = 1, PayOpenAccount = 5 };
enum { ReturnedItemsSlip = 5 };

typedef struct {
    uint64_t unit_price;
    uint32_t multiplier;        /* quantity in thousandths */
    int32_t discount_rate;      /* percent */
    uint64_t discount_amount;
    char name[97];
    uint8_t section;            /* 1..8 */
    int32_t unit;
} sale_item_t;

typedef struct {
    uint64_t total_amount, total_vat, amount_to_pay, cash_payment_amount, credit_card_payment_amount;
    uint32_t item_count;
} sale_totals_t;

typedef struct { uint32_t receipt_no, z_no, eru_no, date_time; } sale_receipt_t;

typedef struct {
    uint32_t vat_rates[8];
    uint64_t vat_amounts[8];
    uint64_t amounts[8];
} vat_data_t;

typedef void (*ecr_state_callback_t)(int ecr_state, int sale_state);

/* Section VAT rates in basis points; -1 = section not defined on the device. */
static const int section_rates[8] = { 2000, 1000, 100, 0, -1, -1, -1, -1 };

static int connected, keys_blocked, last_detail;
static int ecr_state = EcrMainMenu, sale_state = SsIdle, sale_type;
static char serial[13];
static uint32_t z_no = 1, receipts_in_z, eru_no = 1;
static int64_t section_gross[8];
static uint64_t paid, cash_paid, card_paid;
static uint32_t item_count;
static sale_receipt_t receipt;        /* receipt_no 0 while the sale is open */
static ecr_state_callback_t state_callback;

static void set_state(int ecr, int sale) {
    int changed = ecr != ecr_state || sale != sale_state;
    ecr_state = ecr;
    sale_state = sale;
    if (changed && state_callback) state_callback(ecr, sale);
}

static int fail(int error, int detail) { last_detail = detail; return error; }

static int64_t vat_of(int64_t gross, int rate) {
    return rate <= 0 || gross <= 0 ? 0 : (gross * rate + (10000 + rate) / 2) / (10000 + rate);
}

static int64_t sale_total(void) {
    int64_t t = 0;
    for (int i = 0; i < 8; i++) t += section_gross[i];
    return t;
}

static void fill_totals(sale_totals_t *t) {
    if (!t) return;
    int64_t total = sale_total(), vat = 0;
    for (int i = 0; i < 8; i++) vat += vat_of(section_gross[i], section_rates[i]);
    t->total_amount = (uint64_t)total;
    t->total_vat = (uint64_t)vat;
    t->amount_to_pay = (uint64_t)total > paid ? (uint64_t)total - paid : 0;
    t->cash_payment_amount = cash_paid;
    t->credit_card_payment_amount = card_paid;
    t->item_count = item_count;
}

static void clear_sale(void) {
    memset(section_gross, 0, sizeof section_gross);
    paid = cash_paid = card_paid = 0;
    item_count = 0;
    sale_type = 0;
}

static void finalize_receipt(void) {
    receipt.receipt_no = ++receipts_in_z;
    receipt.z_no = z_no;
    receipt.eru_no = eru_no;
    receipt.date_time = (uint32_t)time(NULL);
    set_state(EcrMainMenu, SsIdle);
}

static int in_menu(void) { return ecr_state == EcrMainMenu || ecr_state == EcrIdle; }

#define REQUIRE_CONNECTED() do { if (!connected) return fail(NotInitializedError, 0); } while (0)

const char *inposext_version(void) { return "1.0.0-stub"; }

int inposext_initialize(uint32_t application_no, const char *ecr_serial_no, const char *address,
                        uint16_t port, uint32_t timeout) {
    (void)application_no; (void)ecr_serial_no; (void)address; (void)port; (void)timeout;
    const char *s = getenv("INPOSEXT_STUB_SERIAL");
    snprintf(serial, sizeof serial, "%s", s && *s ? s : "IN5300000001");
    connected = 1;
    last_detail = 0;
    return NoError;
}

void inposext_close(void) { connected = 0; }

void inposext_close_all(void) { connected = 0; state_callback = NULL; }

int inposext_ecr_sale_state(uint32_t timeout, int *ecr, int *sale) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!ecr || !sale) return fail(NullArgumentError, 0);
    *ecr = ecr_state;
    *sale = sale_state;
    return NoError;
}

int inposext_ecr_serialno(char *no) {
    REQUIRE_CONNECTED();
    if (!no) return fail(NullArgumentError, 0);
    memcpy(no, serial, sizeof serial);
    return NoError;
}

int inposext_ecr_datetime(uint32_t timeout, int *secs_since_epoch) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!secs_since_epoch) return fail(NullArgumentError, 0);
    *secs_since_epoch = (int)time(NULL);
    return NoError;
}

int inposext_current_z(uint32_t timeout, uint32_t *no) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!no) return fail(NullArgumentError, 0);
    *no = z_no;
    return NoError;
}

int inposext_login(uint32_t timeout) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (ecr_state != EcrLogin) return fail(InvalidEcrStateError, ecr_state);
    set_state(EcrMainMenu, SsIdle);
    return NoError;
}

int inposext_start_sale(uint32_t timeout) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!in_menu()) return fail(InvalidEcrStateError, ecr_state);
    clear_sale();
    memset(&receipt, 0, sizeof receipt);
    set_state(EcrSale, SsWaitingForInput);
    return NoError;
}

int inposext_add_sale_item(uint32_t timeout, const sale_item_t *item, sale_totals_t *totals) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!item) return fail(NullArgumentError, 0);
    if (ecr_state != EcrSale) return fail(InvalidEcrStateError, ecr_state);
    if (paid > 0) return fail(InvalidSaleStateError, sale_state);
    if (item->section < 1 || item->section > 8 || section_rates[item->section - 1] < 0)
        return fail(InvalidArgumentError, SsUndefinedSection);
    if (item->unit_price > 0 && item->multiplier == 0) return fail(InvalidArgumentError, SsInvalidAmount);
    if (item->discount_rate < 0 || item->discount_rate > 100) return fail(InvalidArgumentError, SsInvalidAmount);

    int64_t line = ((int64_t)item->unit_price * item->multiplier + 500) / 1000;
    line -= line * item->discount_rate / 100;
    line -= (int64_t)item->discount_amount;
    int64_t *bucket = &section_gross[item->section - 1];
    /* A discount may not take its section or the sale below zero. */
    if (*bucket + line < 0 || sale_total() + line < 0) return fail(InvalidArgumentError, SsInvalidAmount);
    *bucket += line;
    if (item->unit_price > 0) item_count++;
    fill_totals(totals);
    return NoError;
}

int inposext_section_data(uint32_t timeout, sale_item_t *item) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!item) return fail(NullArgumentError, 0);
    if (item->section < 1 || item->section > 8 || section_rates[item->section - 1] < 0)
        return fail(InvalidArgumentError, SsUndefinedSection);
    item->multiplier = (uint32_t)section_rates[item->section - 1];
    memset(item->name, 0, sizeof item->name);
    item->name[0] = 'K'; item->name[1] = 'D'; item->name[2] = 'V';
    item->name[3] = (char)('0' + item->section);
    return NoError;
}

int inposext_vat_data_of_sale(uint32_t timeout, vat_data_t *vat) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!vat) return fail(NullArgumentError, 0);
    for (int i = 0; i < 8; i++) {
        int64_t gross = section_gross[i] > 0 ? section_gross[i] : 0;
        vat->vat_rates[i] = section_rates[i] > 0 ? (uint32_t)section_rates[i] : 0;
        vat->amounts[i] = (uint64_t)gross;
        vat->vat_amounts[i] = (uint64_t)vat_of(gross, section_rates[i]);
    }
    return NoError;
}

/* Books a payment; the receipt closes by itself once the sale is fully paid. */
static int pay(int type, uint64_t amount) {
    if (ecr_state != EcrSale) return fail(InvalidEcrStateError, ecr_state);
    if (item_count == 0 || sale_type == ReturnedItemsSlip) return fail(InvalidSaleStateError, sale_state);
    if (type < PayCreditCard || type > PayOpenAccount || amount == 0) return fail(InvalidArgumentError, 0);
    uint64_t total = (uint64_t)sale_total(), due = total > paid ? total - paid : 0;
    /* Only cash may exceed what is due (the rest is change). */
    if (amount > due && type != PayCash) return fail(InvalidArgumentError, SsInvalidAmount);
    if (type == PayCash) cash_paid += amount;
    if (type == PayCreditCard) card_paid += amount;
    paid += amount > due ? due : amount;
    if (paid >= total) finalize_receipt();
    return NoError;
}

int inposext_add_payment(int payment_type, uint64_t amount) {
    REQUIRE_CONNECTED();
    return pay(payment_type, amount);
}

int inposext_add_payment_ext(int payment_type, uint64_t amount, uint32_t acquirer, uint32_t issuer) {
    (void)acquirer; (void)issuer;
    REQUIRE_CONNECTED();
    return pay(payment_type, amount);
}

int inposext_end_sale(int payment_type) {
    REQUIRE_CONNECTED();
    uint64_t total = (uint64_t)sale_total();
    return pay(payment_type, total > paid ? total - paid : 0);
}

int inposext_end_sale_with_returned_items_slip(int payment_type) {
    REQUIRE_CONNECTED();
    if (ecr_state != EcrSale) return fail(InvalidEcrStateError, ecr_state);
    if (sale_type != ReturnedItemsSlip || item_count == 0) return fail(InvalidSaleStateError, sale_state);
    if (payment_type < PayCreditCard || payment_type > PayOpenAccount) return fail(InvalidArgumentError, 0);
    uint64_t total = (uint64_t)sale_total();
    if (payment_type == PayCash) cash_paid = total;
    if (payment_type == PayCreditCard) card_paid = total;
    paid = total;
    finalize_receipt();
    return NoError;
}

int inposext_set_sale_type(uint32_t timeout, int to) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (ecr_state != EcrSale) return fail(InvalidEcrStateError, ecr_state);
    if (item_count > 0) return fail(InvalidSaleStateError, sale_state);
    if (to < 0 || to > ReturnedItemsSlip) return fail(InvalidArgumentError, 0);
    sale_type = to;
    return NoError;
}

int inposext_convert_sale_type(uint32_t timeout, int to) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (ecr_state != EcrSale) return fail(InvalidEcrStateError, ecr_state);
    if (paid > 0) return fail(InvalidSaleStateError, sale_state);
    if (to < 0 || to > ReturnedItemsSlip) return fail(InvalidArgumentError, 0);
    sale_type = to;
    return NoError;
}

int inposext_open_eftpos_application(uint32_t timeout) {
    (void)timeout;
    REQUIRE_CONNECTED();
    return in_menu() ? NoError : fail(InvalidEcrStateError, ecr_state);
}

int inposext_cancel_sale(uint32_t timeout) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (ecr_state != EcrSale) return fail(InvalidSaleStateError, sale_state);
    clear_sale();
    set_state(EcrMainMenu, SsIdle);
    return NoError;
}

int inposext_sale_state(uint32_t timeout, int *sale, sale_totals_t *totals, sale_receipt_t *rcpt) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!sale || !totals || !rcpt) return fail(NullArgumentError, 0);
    *sale = sale_state;
    fill_totals(totals);
    *rcpt = receipt;
    return NoError;
}

int inposext_receipt_data(uint32_t timeout, sale_receipt_t *rcpt, sale_totals_t *totals) {
    (void)timeout;
    REQUIRE_CONNECTED();
    if (!rcpt || !totals) return fail(NullArgumentError, 0);
    *rcpt = receipt;
    fill_totals(totals);
    return NoError;
}

int inposext_x_report(void) {
    REQUIRE_CONNECTED();
    return in_menu() ? NoError : fail(InvalidEcrStateError, ecr_state);
}

/* Closes the Z period: the Z number moves on and receipt numbers start again. */
int inposext_z_report(void) {
    REQUIRE_CONNECTED();
    if (!in_menu()) return fail(InvalidEcrStateError, ecr_state);
    z_no++;
    receipts_in_z = 0;
    clear_sale();
    memset(&receipt, 0, sizeof receipt);
    return NoError;
}

int inposext_error_detail(void) { return last_detail; }

int inposext_block_ecr_keys(void) {
    REQUIRE_CONNECTED();
    keys_blocked = 1;
    return NoError;
}

int inposext_unblock_ecr_keys(void) {
    REQUIRE_CONNECTED();
    keys_blocked = 0;
    return NoError;
}

void inposext_set_ecr_state_callback(ecr_state_callback_t callback) { state_callback = callback; }
