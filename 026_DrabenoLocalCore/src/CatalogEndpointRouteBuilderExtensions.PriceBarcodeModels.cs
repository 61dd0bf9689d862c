/*
 * Declares the row shapes and result records that the catalog endpoint extensions use for price
 * changes, barcode listings, patron price lookups, bulk price previews, catalog fingerprints and
 * product creation; these types only carry data and hold no logic.
 */
using ClosedXML.Excel;
using Drabeno.DeviceSdk;
using Drabeno.LocalCore.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Http;
using System.Collections.Concurrent;
using System.IO.Ports;
using UglyToad.PdfPig;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    private sealed class CatalogPriceCommandRow
    {
        public string Id { get; set; } = string.Empty;

        public long BaseSalePrice { get; set; }

        public long? SecondSalePrice { get; set; }

        public long PurchasePrice { get; set; }

        public long EffectiveSalePrice { get; set; }

        public long RowVersion { get; set; }
    }

    internal sealed record ProductBarcodeAdded(string Id, string Barcode, bool IsPrimary, long PackSizeUnits);

    private sealed class ProductBarcodeListRow
    {
        public string Id { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        /// <summary>
        /// The primary flag is held here as an integer, whereas ProductBarcodeAdded exposes it as a
        /// bool.
        /// </summary>
        public long IsPrimaryValue { get; set; }
        /// <summary>
        /// Defaults to 1000 whenever the reader never assigns a pack size.
        /// </summary>
        public long PackSize { get; set; } = 1000;
    }

    public sealed record PatronProductPriceInfo(
        string ProductId,
        string Name,
        string Unit,
        long SalePriceMinor,
        long PurchasePriceMinor,
        long RowVersion,
        string PrimaryBarcode,
        string CategoryName);

    /// <summary>
    /// Product is nullable, so an outcome can report a Code without any product details.
    /// </summary>
    public sealed record PatronPriceChangeOutcome(
        bool Success,
        string Code,
        PatronProductPriceInfo? Product);

    /// <summary>
    /// Each line pairs old and new minor-unit prices with their difference, both as an absolute
    /// amount and as a percentage.
    /// </summary>
    public sealed record PatronBulkPricePreviewLine(
        string ProductId,
        string Name,
        long OldPriceMinor,
        long NewPriceMinor,
        long DiffMinor,
        decimal DiffPercent);

    private sealed class PatronBulkPriceRow
    {
        public string ProductId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public long BasePrice { get; set; }
    }

    /// <summary>
    /// Typed as object so each column accepts whatever value type the query returns.
    /// </summary>
    private sealed class CatalogFingerprintRow
    {
        public object? Count { get; set; }
        public object? LastChange { get; set; }
        public object? LastDelete { get; set; }
        public object? VersionSum { get; set; }
    }

    /// <summary>
    /// ScalePlu and Barcode default to null, so callers that have neither can omit them.
    /// </summary>
    internal readonly record struct CatalogProductCreateOutcome(
        string ProductId,
        bool AlreadyExisted,
        IResult? Error,
        string? ScalePlu = null,
        string? Barcode = null);
}
