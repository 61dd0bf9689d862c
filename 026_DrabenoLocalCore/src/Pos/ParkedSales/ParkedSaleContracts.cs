/*
 * Immutable request and line records for parking a sale, restoring it, merging it into a check and
 * releasing it. SaveParkedSaleRequest carries the sale's lines, each of which may hold modifier
 * records, together with a versioned JSON payload and a total. The other requests carry only
 * identifiers, a code or a flag. Each record writes its constructor and Deconstruct by hand, so
 * the parameter order of the two must stay in step. All properties are init-only, so changed
 * copies come from with-expressions rather than mutation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.Pos.ParkedSales;

public sealed record ParkedSaleLine
{
    public string ProductName { get; init; }
    public string VariantName { get; init; }
    public long QuantityScaled { get; init; }
    public string Unit { get; init; }
    public long UnitPriceMinor { get; init; }
    public long LineTotalMinor { get; init; }

    /// <summary>
    /// Arguments are stored as given with no checks. The six required values come first and the
    /// five optional ones default to null, so callers can omit any trailing optional values.
    /// </summary>
    public ParkedSaleLine(string ProductName, string VariantName, long QuantityScaled, string Unit, long UnitPriceMinor, long LineTotalMinor, string? ProductId = null, long? BasePriceMinor = null, IReadOnlyList<ParkedSaleLineModifier>? Modifiers = null, string? Note = null, string? VariantId = null)
    {
        this.ProductName = ProductName;
        this.VariantName = VariantName;
        this.QuantityScaled = QuantityScaled;
        this.Unit = Unit;
        this.UnitPriceMinor = UnitPriceMinor;
        this.LineTotalMinor = LineTotalMinor;
        this.ProductId = ProductId;
        this.BasePriceMinor = BasePriceMinor;
        this.Modifiers = Modifiers;
        this.Note = Note;
        this.VariantId = VariantId;
    }

    public string? ProductId { get; init; }
    public long? BasePriceMinor { get; init; }
    public IReadOnlyList<ParkedSaleLineModifier>? Modifiers { get; init; }
    public string? Note { get; init; }
    public string? VariantId { get; init; }

    /// <summary>
    /// Outputs follow the constructor's order exactly, so a positional pattern needs all eleven
    /// slots. Reordering this without the constructor would still compile while swapping same-typed
    /// values such as QuantityScaled, UnitPriceMinor and LineTotalMinor.
    /// </summary>
    public void Deconstruct(out string ProductName, out string VariantName, out long QuantityScaled, out string Unit, out long UnitPriceMinor, out long LineTotalMinor, out string? ProductId, out long? BasePriceMinor, out IReadOnlyList<ParkedSaleLineModifier>? Modifiers, out string? Note, out string? VariantId)
    {
        ProductName = this.ProductName;
        VariantName = this.VariantName;
        QuantityScaled = this.QuantityScaled;
        Unit = this.Unit;
        UnitPriceMinor = this.UnitPriceMinor;
        LineTotalMinor = this.LineTotalMinor;
        ProductId = this.ProductId;
        BasePriceMinor = this.BasePriceMinor;
        Modifiers = this.Modifiers;
        Note = this.Note;
        VariantId = this.VariantId;
    }
}

/// <summary>
/// Record equality compares OptionId, Name and PriceDelta, so two modifiers with the same three
/// values are equal. PriceDelta is a signed long, so it can hold negative values as well as
/// positive ones.
/// </summary>
public sealed record ParkedSaleLineModifier
{
    public string OptionId { get; init; }
    public string Name { get; init; }
    public long PriceDelta { get; init; }

    public ParkedSaleLineModifier(string OptionId, string Name, long PriceDelta)
    {
        this.OptionId = OptionId;
        this.Name = Name;
        this.PriceDelta = PriceDelta;
    }

    public void Deconstruct(out string OptionId, out string Name, out long PriceDelta)
    {
        OptionId = this.OptionId;
        Name = this.Name;
        PriceDelta = this.PriceDelta;
    }
}

public sealed record SaveParkedSaleRequest
{
    public string Id { get; init; }
    public string? CustomerId { get; init; }
    public string CustomerName { get; init; }
    public string SaleName { get; init; }
    public int PayloadVersion { get; init; }
    public string PayloadJson { get; init; }
    /// <summary>
    /// Record equality compares Lines with the list's own Equals, which for ordinary lists is
    /// reference identity. Two requests whose lines match but sit in separate list instances are
    /// therefore not equal.
    /// </summary>
    public IReadOnlyList<ParkedSaleLine> Lines { get; init; }
    /// <summary>
    /// Stored as passed; nothing here derives it from or checks it against the line totals.
    /// </summary>
    public long TotalMinor { get; init; }
    public string? OrderNote { get; init; }

    public SaveParkedSaleRequest(string Id, string? CustomerId, string CustomerName, string SaleName, int PayloadVersion, string PayloadJson, IReadOnlyList<ParkedSaleLine> Lines, long TotalMinor, string? OrderNote = null)
    {
        this.Id = Id;
        this.CustomerId = CustomerId;
        this.CustomerName = CustomerName;
        this.SaleName = SaleName;
        this.PayloadVersion = PayloadVersion;
        this.PayloadJson = PayloadJson;
        this.Lines = Lines;
        this.TotalMinor = TotalMinor;
        this.OrderNote = OrderNote;
    }

    public void Deconstruct(out string Id, out string? CustomerId, out string CustomerName, out string SaleName, out int PayloadVersion, out string PayloadJson, out IReadOnlyList<ParkedSaleLine> Lines, out long TotalMinor, out string? OrderNote)
    {
        Id = this.Id;
        CustomerId = this.CustomerId;
        CustomerName = this.CustomerName;
        SaleName = this.SaleName;
        PayloadVersion = this.PayloadVersion;
        PayloadJson = this.PayloadJson;
        Lines = this.Lines;
        TotalMinor = this.TotalMinor;
        OrderNote = this.OrderNote;
    }
}

public sealed record RestoreParkedSaleRequest
{
    public string Id { get; init; }
    public string Code { get; init; }

    public RestoreParkedSaleRequest(string Id, string Code)
    {
        this.Id = Id;
        this.Code = Code;
    }

    public void Deconstruct(out string Id, out string Code)
    {
        Id = this.Id;
        Code = this.Code;
    }
}

/// <summary>
/// Repeats Id and Code from RestoreParkedSaleRequest but puts ClientRequestId first, so the
/// constructor's first string is the client request id, not the sale id. All three are strings, so
/// a swapped order still compiles.
/// </summary>
public sealed record MergeParkedSaleToCheckRequest
{
    public string ClientRequestId { get; init; }
    public string Id { get; init; }
    public string Code { get; init; }

    public MergeParkedSaleToCheckRequest(string ClientRequestId, string Id, string Code)
    {
        this.ClientRequestId = ClientRequestId;
        this.Id = Id;
        this.Code = Code;
    }

    public void Deconstruct(out string ClientRequestId, out string Id, out string Code)
    {
        ClientRequestId = this.ClientRequestId;
        Id = this.Id;
        Code = this.Code;
    }
}

public sealed record ReleaseParkedSaleRequest
{
    public bool Force { get; init; }

    /// <summary>
    /// Force defaults to false, so new ReleaseParkedSaleRequest() produces a request with Force
    /// false.
    /// </summary>
    public ReleaseParkedSaleRequest(bool Force = false)
    {
        this.Force = Force;
    }

    public void Deconstruct(out bool Force)
    {
        Force = this.Force;
    }
}
