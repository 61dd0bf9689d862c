/*
 * Declares the managed entry points into the native inposext library. Each extern binds one
 * exported cdecl function, and InposSale reads its integer result as an Error code. Outputs come
 * back through out parameters or through ref structs that the caller allocates. The structs copy
 * native field order through sequential layout, and each fixed inline array needs a managed array
 * of exactly its declared length before a call. The enums are numbered from zero in declaration
 * order, so each position is the integer exchanged with the native side.
 */
using System.Runtime.InteropServices;

namespace Drabeno.InposSidecar;

/// <summary>
/// Inpos ECR entegrasyon kütüphanesinin P/Invoke bildirimleri.
/// </summary>
internal static class InposNative
{
    /// <summary>
    /// Every import names this library; the runtime locates and binds it on the first call to any
    /// of these methods.
    /// </summary>
    private const string Dll = "inposext.dll";
    private const CallingConvention Cdecl = CallingConvention.Cdecl;

    // char* döndüren fonksiyon: işaretçi alınır, PtrToStringAnsi ile okunur.
    [DllImport(Dll, EntryPoint = "inposext_version", CallingConvention = Cdecl)]
    private static extern nint inposext_version();

    /// <summary>
    /// This is the only import with a managed wrapper; the native function returns a C string
    /// pointer rather than an error code.
    /// </summary>
    public static string Version()
    {
        nint p = inposext_version();
        // A null pointer gives an empty string; otherwise ANSI bytes are read up to the first zero
        // byte. The native memory is not released here.
        return p == nint.Zero ? string.Empty : Marshal.PtrToStringAnsi(p) ?? string.Empty;
    }

    // ---- Başlat / Bağlantı ----
    [DllImport(Dll, EntryPoint = "inposext_initialize", CharSet = CharSet.Ansi, CallingConvention = Cdecl)]
    public static extern int Initialize(
        uint applicationNo, string? ecrSerialNo, string address, ushort port, uint timeout);

    [DllImport(Dll, EntryPoint = "inposext_close", CallingConvention = Cdecl)]
    public static extern void Close();

    [DllImport(Dll, EntryPoint = "inposext_close_all", CallingConvention = Cdecl)]
    public static extern void CloseAll();

    /// <summary>
    /// Both outputs are raw enum positions; InposSale compares them with casts, for example Sale is
    /// 5 in EcrState and WaitingForTransactionCompleted is 6 in SaleState.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_ecr_sale_state", CallingConvention = Cdecl)]
    public static extern int EcrSaleState(uint timeout, out int ecrState, out int saleState);

    /// <summary>
    /// The native side writes into the caller's array, and [Out] copies the written bytes back; the
    /// caller chooses the buffer length.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_ecr_serialno", CharSet = CharSet.Ansi, CallingConvention = Cdecl)]
    public static extern int EcrSerialNo([Out] byte[] no);

    /// <summary>
    /// The device time comes back as signed 32-bit seconds since the epoch.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_ecr_datetime", CallingConvention = Cdecl)]
    public static extern int EcrDateTime(uint timeout, out int secsSinceEpoch);

    [DllImport(Dll, EntryPoint = "inposext_current_z", CallingConvention = Cdecl)]
    public static extern int CurrentZ(uint timeout, out uint no);

    // ---- Satış / Login ----
    [DllImport(Dll, EntryPoint = "inposext_login", CallingConvention = Cdecl)]
    public static extern int Login(uint timeout);

    [DllImport(Dll, EntryPoint = "inposext_start_sale", CallingConvention = Cdecl)]
    public static extern int StartSale(uint timeout);

    /// <summary>
    /// Both structs go by reference, so one call can read the item and update the running totals.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_add_sale_item", CallingConvention = Cdecl)]
    public static extern int AddSaleItem(uint timeout, ref SaleItem item, ref SaleTotals totals);

    /// <summary>
    /// The caller sets Section; InposSale then reads Multiplier back as that section's rate key.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_section_data", CallingConvention = Cdecl)]
    public static extern int SectionData(uint timeout, ref SaleItem item);

    [DllImport(Dll, EntryPoint = "inposext_vat_data_of_sale", CallingConvention = Cdecl)]
    public static extern int VatDataOfSale(uint timeout, ref VatData vatData);

    /// <summary>
    /// Amounts are unsigned, so callers must convert signed values before the call.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_add_payment", CallingConvention = Cdecl)]
    public static extern int AddPayment(PaymentType paymentType, ulong amount);

    [DllImport(Dll, EntryPoint = "inposext_add_payment_ext", CallingConvention = Cdecl)]
    public static extern int AddPaymentExt(PaymentType paymentType, ulong amount, uint acquirer, uint issuer);

    /// <summary>
    /// Unlike the other sale steps, this call takes a payment type and no timeout.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_end_sale", CallingConvention = Cdecl)]
    public static extern int EndSale(PaymentType paymentType);

    [DllImport(Dll, EntryPoint = "inposext_end_sale_with_returned_items_slip", CallingConvention = Cdecl)]
    public static extern int EndSaleWithReturnedItemsSlip(PaymentType paymentType);

    [DllImport(Dll, EntryPoint = "inposext_set_sale_type", CallingConvention = Cdecl)]
    public static extern int SetSaleType(uint timeout, SaleType to);

    [DllImport(Dll, EntryPoint = "inposext_convert_sale_type", CallingConvention = Cdecl)]
    public static extern int ConvertSaleType(uint timeout, SaleType to);

    [DllImport(Dll, EntryPoint = "inposext_open_eftpos_application", CallingConvention = Cdecl)]
    public static extern int OpenEftposApplication(uint timeout);

    [DllImport(Dll, EntryPoint = "inposext_cancel_sale", CallingConvention = Cdecl)]
    public static extern int CancelSale(uint timeout);

    /// <summary>
    /// One call fills the sale state, the totals and the receipt numbers.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_sale_state", CallingConvention = Cdecl)]
    public static extern int SaleStateQuery(uint timeout, out int saleState, ref SaleTotals totals, ref SaleReceipt receipt);

    [DllImport(Dll, EntryPoint = "inposext_receipt_data", CallingConvention = Cdecl)]
    public static extern int ReceiptData(uint timeout, ref SaleReceipt receipt, ref SaleTotals totals);

    // ---- Sayım / Z-Rapor ----
    [DllImport(Dll, EntryPoint = "inposext_x_report", CallingConvention = Cdecl)]
    public static extern int XReport();

    [DllImport(Dll, EntryPoint = "inposext_z_report", CallingConvention = Cdecl)]
    public static extern int ZReport();

    /// <summary>
    /// InposSale calls this right after a failed call, before CancelSale runs, and reports the
    /// value as the detail of its result.
    /// </summary>
    [DllImport(Dll, EntryPoint = "inposext_error_detail", CallingConvention = Cdecl)]
    public static extern int ErrorDetail();

    [DllImport(Dll, EntryPoint = "inposext_block_ecr_keys", CallingConvention = Cdecl)]
    public static extern int BlockEcrKeys();

    [DllImport(Dll, EntryPoint = "inposext_unblock_ecr_keys", CallingConvention = Cdecl)]
    public static extern int UnblockEcrKeys();

    /// <summary>
    /// Callbacks use StdCall while the imports use Cdecl. The delegate instance passed in must stay
    /// referenced from managed code for as long as the native side can invoke it; otherwise the
    /// garbage collector may reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void EcrStateChangeCallback(int ecrState, int saleState);

    [DllImport(Dll, EntryPoint = "inposext_set_ecr_state_callback", CallingConvention = Cdecl)]
    public static extern void SetEcrStateCallback(EcrStateChangeCallback callback);

    // ---- Sabitler ----
    public enum Error
    {
        /// <summary>
        /// Positions run from 0 to 18, for example ConnectionError is 2, InvalidArgumentError is 4
        /// and InvalidEcrStateError is 6.
        /// </summary>
        NoError = 0, NotInitializedError, ConnectionError, NullArgumentError, InvalidArgumentError,
        MessageParsingError, InvalidEcrStateError, InvalidSaleStateError, InvalidOperationError,
        NoPrinterPaperError, Gmp3PairingError, Gmp3EncryptionError, Gmp3PacketError,
        Gmp3ApplicationHashError, ExternalPrinterError, ReportPrintingError, PayloadSizeError,
        TsmConnectionError, ExtErrorEnd,
    }

    public enum EcrState
    {
        /// <summary>
        /// Positions used by InposSale: Idle 1, Login 4, Sale 5, MainMenu 7, ZReportRequired 9.
        /// </summary>
        Initialization = 0, Idle, NotUsable, ErrorState, Login, Sale, SaleWithInvoice, MainMenu,
        Reports, ZReportRequired, PrintingMerchantSlip, InsertedCardCheck, PaymentApplicationActive,
        SaleWithCardPaymentCanceled, MealcardApplicationSelection,
    }

    public enum SaleState
    {
        /// <summary>
        /// Positions used by InposSale: WaitingForTransactionCompleted 6 and DataFinalized 15.
        /// </summary>
        Idle = 0, WaitingForInput, WaitingCancelLastItemResponse, WaitingCancelSaleResponse,
        WaitingForSection, WaitingForCustomerId, WaitingForTransactionCompleted,
        LimitReachedWithLastItem, LimitReachedWithAddedAmount, UndefinedPluItem,
        InvalidSectionOfPluItem, InvalidVatRateOfPluItem, UndefinedSection, UndefinedVatRate,
        InvalidAmount, DataFinalized,
    }

    /// <summary>
    /// CreditCard is 0 and Cash is 1; InposSale casts request integers straight to these values.
    /// </summary>
    public enum PaymentType { CreditCard = 0, Cash, MealCard, Credit, NoPayment, OpenAccount }
    public enum SaleType { WithReceipt = 0, WithInvoice, WithMealCard, AdvancePayment, DelayedPayment, ReturnedItemsSlip }

    public enum Unit
    {
        Quantity = 0, Gram, Kilogram, Tonne, Milliliter, Liter, Meter, Kilometer, Portion,
    }

    // ---- Yapılar ----
    [StructLayout(LayoutKind.Sequential)]
    public struct SaleItem
    {
        /// <summary>
        /// The price is unsigned 64-bit; InposSale clamps negative inputs to zero before casting.
        /// </summary>
        public ulong UnitPrice;
        /// <summary>
        /// In a sale this is the scaled quantity; after a SectionData read InposSale uses it as the
        /// section's rate key.
        /// </summary>
        public uint Multiplier;
        public int DiscountRate;
        public ulong DiscountAmount;
        /// <summary>
        /// This is a 97-byte inline buffer, so every managed array must be allocated at exactly 97
        /// bytes. InposSale copies at most 96 bytes into it, which keeps the last byte zero.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 97)]
        public byte[] Name;
        public byte Section;           // 1..8
        /// <summary>
        /// Holds a Unit enum position as an int, for example Kilogram is 2.
        /// </summary>
        public int Unit;               // unit_t
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SaleTotals
    {
        /// <summary>
        /// The native side fills these fields; InposSale reads TotalAmount and AmountToPay as
        /// signed longs.
        /// </summary>
        public ulong TotalAmount, TotalVat, AmountToPay, CashPaymentAmount, CreditCardPaymentAmount;
        public uint ItemCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SaleReceipt
    {
        /// <summary>
        /// InposSale treats a ReceiptNo of zero as meaning no receipt has been confirmed yet.
        /// </summary>
        public uint ReceiptNo, ZNo, EruNo, DateTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VatData
    {
        /// <summary>
        /// The three arrays are parallel, and slot i of each describes the same VAT slot from 0 to
        /// 7. Each array must be allocated with exactly 8 elements before the call.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] VatRates;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ulong[] VatAmounts;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ulong[] Amounts;
    }
}
