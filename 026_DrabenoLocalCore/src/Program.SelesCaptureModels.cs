/*
 * Declares two immutable records: one for a single captured raw line and what was extracted from
 * it, and one for a request pairing a raw line with a pattern.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Drabeno.Drivers.LabelPrinter.WindowsDriver;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Npgsql;

/// <summary>
/// WeightKg is nullable, so an entry can be stored even when no weight was obtained from the line.
/// </summary>
public sealed record SelesRawCaptureEntry(
    string RawText,
    string RawVisible,
    bool Matched,
    string Capture,
    decimal? WeightKg,
    string Status,
    string Reason,
    DateTimeOffset CapturedAtUtc
);

/// <summary>
/// Both members are nullable, so code receiving this record must handle a missing line or pattern.
/// </summary>
public sealed record SelesTestRegexRequest(string? RawLine, string? Regex);
