/*
 * Records that carry the outcome of a bulk VAT change on products: a document naming the affected
 * products, coded warnings, a success response listing each updated product's id and row version,
 * and a refusal response with a code and its blockers.
 */
using Dapper;
using Drabeno.LocalCore.Admin;

public sealed record BulkProductVatDocument(
    string Kind,
    string Id,
    string Label,
    IReadOnlyList<string> ProductNames)
{
    /// <summary>
    /// Declaring the property explicitly takes the place of the one the positional parameter would
    /// generate, and the initializer copies the constructor argument in.
    /// </summary>
    public string Kind { get; init; } = Kind;
    public string Id { get; init; } = Id;
    public string Label { get; init; } = Label;
    public IReadOnlyList<string> ProductNames { get; init; } = ProductNames;
}

public sealed record BulkProductVatWarning(string Code, string Message)
{
    public string Code { get; init; } = Code;
    public string Message { get; init; } = Message;
}

public sealed record BulkProductVatApplyResponse(
    int UpdatedCount,
    IReadOnlyList<BulkProductVatUpdatedProduct> Products)
{
    /// <summary>
    /// UpdatedCount is set on its own, so it need not equal Products.Count.
    /// </summary>
    public int UpdatedCount { get; init; } = UpdatedCount;
    public IReadOnlyList<BulkProductVatUpdatedProduct> Products { get; init; } = Products;
}

public sealed record BulkProductVatUpdatedProduct(string Id, long RowVersion)
{
    public string Id { get; init; } = Id;
    public long RowVersion { get; init; } = RowVersion;
}

public sealed record BulkProductVatBlockedResponse(
    string Message,
    string Code,
    IReadOnlyList<BulkProductVatBlocker> Blockers)
{
    public string Message { get; init; } = Message;
    public string Code { get; init; } = Code;
    public IReadOnlyList<BulkProductVatBlocker> Blockers { get; init; } = Blockers;
}
