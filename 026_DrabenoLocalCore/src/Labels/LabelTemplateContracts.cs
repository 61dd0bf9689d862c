/*
 * Holds the data shapes for label templates: a mutable row that Dapper fills when reading stored
 * templates, and immutable request records for creating, updating and copying them. The design
 * arrives as a JsonElement in requests and is kept as JSON text on the row.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.Labels;

/// <summary><c>label_templates</c> okuma satırı; Dapper sütunları ada göre eşler.</summary>
public sealed class LabelTemplateRow
{
    public string Id { get; set; } = string.Empty;
    public string? BranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TemplateType { get; set; } = string.Empty;
    public int SchemaVersion { get; set; }
    public decimal WidthMm { get; set; }
    public decimal HeightMm { get; set; }
    public string Orientation { get; set; } = string.Empty;
    public int Dpi { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so a row whose design column is absent still holds
    /// parseable JSON.
    /// </summary>
    public string DesignJson { get; set; } = "{}";
    public bool IsSystem { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public string? Purpose { get; set; }
    public bool PurposeDefault { get; set; }
    public string? CreatedBy { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
    /// <summary>
    /// Read together with the update request's RowVersion; the client sends back the value it last
    /// read.
    /// </summary>
    public long RowVersion { get; set; }
}

/// <summary>Boş ya da yalnız boşluk <see cref="BranchId"/> şablonu kiracı geneli yapar.</summary>
public sealed record CreateLabelTemplateRequest(
    string? Name,
    string? BranchId,
    string TemplateType,
    decimal WidthMm,
    decimal HeightMm,
    string Orientation,
    int Dpi,
    JsonElement Config,
    bool IsActive = true,
    bool IsDefault = false);

/// <summary>
/// Carries no BranchId or TemplateType, so branch and template type cannot be changed through an
/// update.
/// </summary>
public sealed record UpdateLabelTemplateRequest(
    string? Name,
    decimal WidthMm,
    decimal HeightMm,
    string Orientation,
    int Dpi,
    JsonElement Config,
    long RowVersion,
    bool IsActive = true,
    bool IsDefault = false);

/// <summary>
/// Both fields are optional; only the new name and target branch are given, and every other setting
/// comes from the source template.
/// </summary>
public sealed record CopyLabelTemplateRequest(string? Name, string? BranchId);
