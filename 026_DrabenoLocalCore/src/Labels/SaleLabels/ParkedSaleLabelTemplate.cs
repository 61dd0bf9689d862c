/*
 * Loads and applies a stored parked-sale label design as an alternative to the fixed layout.
 * LoadDefaultAsync fetches the design JSON and page size. Fields turns a ParkedSaleLabelContent
 * into values under the Keys placeholders, and Build resolves the design against them through
 * LabelDocumentResolver, then passes each element through Adjust. Adjust applies the clamped X/Y
 * offsets, refits barcodes to a whole number of printer dots inside their design box, and gives
 * price elements a TL currency symbol in raw mode. SystemDesignJson is a built-in design with the
 * same geometry as ParkedSaleLabelLayout.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Drabeno.DeviceSdk.Labels;
using Drabeno.LocalCore.Labels.Rendering;

namespace Drabeno.LocalCore.Labels.SaleLabels;

public static class ParkedSaleLabelTemplate
{
    private const float TargetModuleMm = 0.25f;
    public sealed class TemplateRow
    {
        public string DesignJson { get; set; } = "{}";
        public decimal WidthMm { get; set; }
        public decimal HeightMm { get; set; }
    }

    /// <summary>
    /// Only an active, non-deleted template marked as the PARKED_SALE purpose default qualifies. A
    /// branch-specific row sorts ahead of a tenant-wide one, then the most recently updated wins,
    /// and null is returned if none match. With a null branchId the SQL equality never holds, so
    /// only tenant-wide templates can be returned.
    /// </summary>
    public static async Task<TemplateRow?> LoadDefaultAsync(
        IDbConnection conn, string tenantId, string? branchId, CancellationToken ct) =>
        await conn.QueryFirstOrDefaultAsync<TemplateRow>(new CommandDefinition(
            """
            SELECT design_json AS "DesignJson", width_mm AS "WidthMm", height_mm AS "HeightMm"
              FROM label_templates
             WHERE tenant_id=@TenantId AND purpose=@Purpose AND purpose_default=1 AND is_active=1 AND deleted_at IS NULL
               AND (branch_id IS NULL OR branch_id=@BranchId)
             ORDER BY CASE WHEN branch_id IS NULL THEN 1 ELSE 0 END, updated_at DESC
             LIMIT 1
            """,
            new { TenantId = tenantId, BranchId = branchId, Purpose = "PARKED_SALE" },
            cancellationToken: ct));

    /// <summary>
    /// Placeholder keys that a design writes as element values; Fields supplies the data under the
    /// same names.
    /// </summary>
    public static class Keys
    {
        public const string Code="parked.code"; public const string Total="parked.total";
        public const string TotalText="parked.totalText";
        public const string CustomerName="parked.customerName"; public const string ItemCount="parked.itemCount";
        public const string Date="parked.date"; public const string Terminal="parked.terminal";
        public const string Summary="parked.summary"; public const string Title="parked.title";
    }

    /// <summary>
    /// Blank or whitespace-only customer and terminal names map to null rather than an empty
    /// string, so the key carries no value for the customer element's HAS_VALUE condition in
    /// SystemDesignJson. Total holds the raw minor-unit amount, while TotalText holds the formatted
    /// price.
    /// </summary>
    public static IReadOnlyDictionary<string,object?> Fields(ParkedSaleLabelContent content, bool rawCommandMode)=>
        new Dictionary<string,object?>{[Keys.Code]=content.Code,[Keys.Total]=content.TotalMinor,
            [Keys.TotalText]=SaleLabelLayout.FormatPrice(content.TotalMinor,rawCommandMode),
            [Keys.CustomerName]=string.IsNullOrWhiteSpace(content.CustomerName)?null:content.CustomerName!.Trim(),
            [Keys.ItemCount]=$"{content.LineCount} ürün",
            [Keys.Date]=SaleLabelLayout.FormatSoldAt(content.ParkedAtLocal),
            [Keys.Terminal]=string.IsNullOrWhiteSpace(content.TerminalName)?null:content.TerminalName!.Trim(),
            [Keys.Summary]=ParkedSaleLabelLayout.InfoText(content,rawCommandMode),
            [Keys.Title]=ParkedSaleLabelLayout.Title};

    /// <summary>
    /// Fixed example content stamped with the given time; its offsets keep their zero defaults.
    /// </summary>
    public static ParkedSaleLabelContent Sample(DateTimeOffset nowLocal)=>
        new("MB1234567897","Ahmet Yılmaz",3,125000,nowLocal,"KASA 1");

    public static ResolvedLabelDocument Build(TemplateRow template, ParkedSaleLabelContent content,
        int dpi, bool rawCommandMode)
    {
        JsonElement design=JsonSerializer.Deserialize<JsonElement>(template.DesignJson);
        // The template's own width and height define the page, not the 58 x 40 mm of the built-in
        // layout.
        ResolvedLabelDocument resolved=LabelDocumentResolver.Resolve(design,template.WidthMm,
            template.HeightMm,dpi,Fields(content,rawCommandMode));
        // Offsets are applied after resolution, so stored designs never contain them.
        float ox=(float)Math.Clamp(content.OffsetXMm,-10m,10m);
        float oy=(float)Math.Clamp(content.OffsetYMm,-10m,10m);
        var elements=resolved.Elements.Select(element=>Adjust(element,dpi,ox,oy,rawCommandMode)).ToList();
        return resolved with{Elements=elements};
    }
    private static ResolvedLabelElement Adjust(
        ResolvedLabelElement element,
        int dpi,
        float ox,
        float oy,
        bool rawCommandMode)
    {
        // Elements whose JSON is not an object are returned untouched, without offsets.
        var node=JsonNode.Parse(element.Element.GetRawText()) as JsonObject; 
        if(node is null)
        {
            return element;
        }
        float x=Number(node,"x")+ox;
        float y=Number(node,"y")+oy;
        // Module width is the 0.25 mm target in dots, capped by how many dots per module fit in
        // the design width, and never below one. Example at 203 dpi (dot ≈ 0.125 mm) with a width
        // of 46 and 200 modules: preferred is 2 and maximum is floor(46 / 25.02) = 1. That gives 1
        // dot and a barcode width of 25.02 mm, and x moves right by (46 − 25.02)/2 ≈ 10.49 before
        // snapping.
        if(element.Type=="barcode" && element.BarcodeModules is{Count:>0}
            modules){
                float dot=25.4f/Math.Max(1,dpi);
                float width=Number(node,"width");
                int preferred=Math.Max(1,(int)Math.Round(TargetModuleMm/dot));
                int maximum=Math.Max(1,(int)Math.Floor(width/(modules.Count*dot)));
                int moduleWidthDots=Math.Max(1,Math.Min(preferred,maximum));
                float barcodeWidth=modules.Count*moduleWidthDots*dot;
                x=SaleLabelLayout.SnapToDots(x+(width-barcodeWidth)/2f,dpi); 
                // Width and moduleWidthDots are rewritten so the printed width matches the chosen
                // module size.
                node["width"]=barcodeWidth;
                node["moduleWidthDots"]=moduleWidthDots;
            }
        if(rawCommandMode && element.Type=="price"){
            node["currencySymbol"]="TL";
        }
        // x and y are written for every object element, including ones that lacked them; those
        // land at the offset itself, because Number yields 0.
        node["x"]=x;
        node["y"]=y;
        return element with
        {
            Element=JsonSerializer.SerializeToElement(node)
        };
    }

    /// <summary>
    /// Returns 0 when the property is missing, is not a JSON value, or cannot be read as a double.
    /// </summary>
    private static float Number(JsonObject node,string name)=>
        node[name] is JsonValue value && value.TryGetValue<double>(out var number)?(float)number:0;
    /// <summary>
    /// Built-in design at schema version 1 whose boxes match ParkedSaleLabelLayout: title, customer
    /// (shown only when its key has a value), summary, total and barcode. All elements except the
    /// title take their values from Keys placeholders. The 46 mm barcode box at x = 6 is centred on
    /// the 58 mm label.
    /// </summary>
    public static string SystemDesignJson { get; } = JsonSerializer.Serialize(new
    {
        schemaVersion=1,
        elements=new object[]
            {
                new
                {
                    id="title",
                    type="text",
                    value="BEKLETİLEN SATIŞ",
                    x=1.5,
                    y=1.2,
                    width=55,
                    height=3.6,
                    fontSize=9,
                    bold=true,
                    align="center",
                    vertical="middle",
                    overflow="shrink",
                    minFontSize=6
                },
                new
                {
                    id="customer",
                    type="text",
                    value=Keys.CustomerName,
                    x=1.5,
                    y=4.8,
                    width=55,
                    height=3.2,
                    fontSize=8,
                    bold=true,
                    align="center",
                    vertical="middle",
                    overflow="shrink",
                    minFontSize=5.5,
                    visibleWhen=new
                    {
                        kind="single",
                        key=Keys.CustomerName,
                        @operator="HAS_VALUE"
                    }
                },
                new
                {
                    id="summary",
                    type="text",
                    value=Keys.Summary,
                    x=1.5,
                    y=8,
                    width=55,
                    height=3,
                    fontSize=7,
                    align="center",
                    vertical="middle",
                    overflow="shrink",
                    minFontSize=5.5
                },
                new
                {
                    id="total",
                    type="text",
                    value=Keys.TotalText,
                    x=1.5,
                    y=11.2,
                    width=55,
                    height=8,
                    fontSize=22,
                    bold=true,
                    align="center",
                    vertical="middle",
                    overflow="shrink",
                    minFontSize=10
                },
                new
                {
                    id="barcode",
                    type="barcode",
                    value=Keys.Code,
                    symbology="CODE128",
                    x=6,
                    y=20.6,
                    width=46,
                    height=13,
                    showHumanReadable=true,
                    hriPosition="bottom"
                },
            }
        })!;
}
