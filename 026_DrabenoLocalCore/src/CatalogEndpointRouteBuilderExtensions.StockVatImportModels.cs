/*
 * Holds the nested data shapes that the partial class's catalog code passes around: prepared
 * variants and parsed import rows, a result value for stock movements, classes with settable
 * properties for bulk VAT and barcode rows, a category lookup, and two exception types that carry
 * an error code or a list of errors. The only behavior here is the Fail factory.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Dapper;
using Drabeno.Drivers.Scale.AclasOs2x;
using Drabeno.Drivers.Scale.Mock;
using Drabeno.Drivers.Scale.SelesWtp;
using Drabeno.Sync.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{

    /// <summary>
    /// Both prices are nullable, so a variant may carry no sale or purchase price of its own,
    /// unlike ImportRow, where only SecondSalePrice is optional.
    /// </summary>
    private sealed record PreparedVariant(
        string Color,
        string Size,
        long OpeningStock,
        long? SalePrice,
        long? PurchasePrice,
        string Sku,
        IReadOnlyList<string> Barcodes,
        bool Active);


    internal readonly record struct StockMovementCoreResult(
        bool Success,
        long NewQuantity,
        bool Duplicate,
        bool NegativeStockWarning,
        string ErrorCode,
        string ErrorMessage)
    {
        /// <summary>
        /// Builds a failed result with zero quantity and both flags false, so callers supply only
        /// the error code and message.
        /// </summary>
        public static StockMovementCoreResult Fail(string code, string message) =>
            new(false, 0, false, false, code, message);
    }

    private sealed class BulkVatProductRow { public string Id { get; set; } = string.Empty; public string Name { get; set; } = string.Empty; public int VatRateBp { get; set; } public string TaxMode { get; set; } = string.Empty; public long RowVersion { get; set; } public long IsPlaceholderValue { get; set; } }

    private sealed class BulkVatOpenCheckRow
    {
        public string DocumentId { get; set; } = string.Empty;
        public string CheckNo { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string? TableName { get; set; }
        public string? CustomerName { get; set; }
        public string? OnlineProvider { get; set; }
        public string? OnlineDisplayId { get; set; }
        public string? OnlineOrderId { get; set; }
        /// <summary>
        /// PendingFiscal is held as a long, not a bool, here and in BulkVatOpenPackageRow.
        /// </summary>
        public long PendingFiscal { get; set; }
    }

    private sealed class BulkVatOpenPackageRow
    {
        public string DocumentId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string? CustomerName { get; set; }
        public string? Note { get; set; }
        public long PendingFiscal { get; set; }
    }
    private sealed class ProductBarcodeExportRow { public string ProductId { get; set; } = string.Empty; public string Barcode { get; set; } = string.Empty; }

    private sealed record ImportRow(
        int Row,
        string Name,
        string Category,
        string ParentCategory,
        string CategoryText,
        string Unit,
        bool IsWeighted,
        string ScalePlu,
        long PurchasePrice,
        long SalePrice,
        long? SecondSalePrice,
        int VatRateBp,
        string TaxMode,
        IReadOnlyList<string> Barcodes,
        long CriticalStock,
        long OpeningStock,
        string ExpiryDate);

    private sealed class CategoryLookup
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Unlike the other strings, this defaults to null!, so it is non-null only after a caller
        /// assigns it.
        /// </summary>
        public string NameNormalized { get; set; } = null!;
        public string? ParentId { get; set; }
        public string? ParentName { get; set; }
    }

    /// <summary>
    /// Deriving from FormatException lets handlers that catch FormatException also catch category
    /// path errors, while Code carries a separate error code beside the message.
    /// </summary>
    private sealed class CategoryPathException : FormatException
    {
        public CategoryPathException(string code, string message) : base(message) { Code = code; }
        public string Code { get; }
    }

    private sealed class ImportValidationException : Exception
    {
        /// <summary>
        /// Errors holds plain objects, so entries may be any shape; no message is passed to the
        /// base Exception.
        /// </summary>
        public ImportValidationException(IReadOnlyList<object> errors) { Errors = errors; }
        public IReadOnlyList<object> Errors { get; }
    }
}
