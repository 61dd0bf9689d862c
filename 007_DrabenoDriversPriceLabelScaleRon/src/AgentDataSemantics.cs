using Drabeno.DeviceSdk.PriceLabelScale;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Sabit kolonlu satırdaki bir alan: 1 tabanlı başlangıç ve genişlik.
/// </summary>
public sealed record BilkurFixedColumn
{
    /// <summary>
    /// Start is 1-based. Offset and End derive from it. Example: (3, 5) gives Offset 2 and End 7.
    /// </summary>
    public BilkurFixedColumn(int Start, int Width)
    {
        this.Start = Start;
        this.Width = Width;
    }

    /// <summary>1 tabanlı satır kolon başlangıcı.</summary>
    public int Start { get; init; }

    public int Width { get; init; }

    /// <summary>.NET Substring/Split gibi 0 tabanlı işlemler için başlangıç.</summary>
    public int Offset => Start - 1;

    /// <summary>Dahil olmayan 0 tabanlı uç nokta.</summary>
    public int End => Offset + Width;

    public void Deconstruct(out int Start, out int Width)
    {
        Start = this.Start;
        Width = this.Width;
    }
}

/// <summary>
/// Sabit kolonlu Bilkur dış veri satırı: PLU, barkod, ürün adı ve fiyat alanları.
/// </summary>
public sealed record BilkurFixedColumns
{
    public BilkurFixedColumns(
        BilkurFixedColumn Plu,
        BilkurFixedColumn Barcode,
        BilkurFixedColumn Name,
        BilkurFixedColumn Price)
    {
        this.Plu = Plu;
        this.Barcode = Barcode;
        this.Name = Name;
        this.Price = Price;
    }

    public BilkurFixedColumn Plu { get; init; }

    public BilkurFixedColumn Barcode { get; init; }

    public BilkurFixedColumn Name { get; init; }

    public BilkurFixedColumn Price { get; init; }

    /// <summary>Alanların en uzak bitişi kadar satır uzunluğu.</summary>
    public int LineLength => new[]
    {
        Plu.End,
        Barcode.End,
        Name.End,
        Price.End,
    }.Max();

    public void Deconstruct(
        out BilkurFixedColumn Plu,
        out BilkurFixedColumn Barcode,
        out BilkurFixedColumn Name,
        out BilkurFixedColumn Price)
    {
        Plu = this.Plu;
        Barcode = this.Barcode;
        Name = this.Name;
        Price = this.Price;
    }
}

/// <summary>
/// Dış veri satır biçimi ve ürün tipi önekleri.
/// </summary>
public sealed record BilkurLayout
{
    public BilkurLayout()
    {
        Separator = BilkurSeparator.Semicolon;
        PriceDecimals = 2;
        LineEnding = "\r\n";
        // Only used by ResolveFixedColumns when FixedColumns is null.
        PluWidth = 4;
        BarcodeWidth = 13;
        NameWidth = 25;
        PriceWidth = 8;
        WeightedPrefix = 27;
        PiecePrefix = 29;
        Department = 27;
    }

    /// <summary>
    /// A single shared instance. Records are immutable through init, so sharing it is possible;
    /// variations should be made with 'with'.
    /// </summary>
    public static BilkurLayout Default { get; } = new();

    /// <summary>
    /// Sabit kolonlu 7 referanslı terazi düzeni: barkod 1-7 (PLU 3-7 içinde),
    /// ürün adı 15-39, fiyat 41-46.
    /// </summary>
    public static BilkurLayout ScaleReference7 { get; } = new()
    {
        Separator = BilkurSeparator.FixedWidth,
        PluWidth = 5,
        BarcodeWidth = 7,
        NameWidth = 25,
        PriceWidth = 6,
        FixedColumns = new BilkurFixedColumns(
            new BilkurFixedColumn(3, 5),
            new BilkurFixedColumn(1, 7),
            new BilkurFixedColumn(15, 25),
            new BilkurFixedColumn(41, 6)),
        ZeroPadNumericFields = true,
    };

    public BilkurSeparator Separator { get; init; }

    public int PriceDecimals { get; init; }

    public string LineEnding { get; init; } = "\r\n";

    public int PluWidth { get; init; }

    public int BarcodeWidth { get; init; }

    public int NameWidth { get; init; }

    public int PriceWidth { get; init; }

    public BilkurFixedColumns? FixedColumns { get; init; }

    public bool ZeroPadNumericFields { get; init; }

    /// <summary>
    /// Terazi ürün tipi önekleri: tartılı (UT 1) ve adetli (UT 2).
    /// </summary>
    public int WeightedPrefix    { get; init; }   // UT 1 — tartılı
    public int PiecePrefix       { get; init; }   // UT 2 — adetli
    public int Department        { get; init; }

    public BilkurFixedColumns ResolveFixedColumns()
    {
        // Explicit columns win, and the width properties are then ignored for positions.
        if (FixedColumns is not null)
        {
            return FixedColumns;
        }

        // Without explicit columns, fields are laid out back to back in PLU, barcode, name, price
        // order. Example with defaults: starts 1, 5, 18, 43, and line length 50.
        const int Base = 1;
        int plu = Base;
        int barcode = plu + PluWidth;
        int name = barcode + BarcodeWidth;
        int price = name + NameWidth;
        return new BilkurFixedColumns(
            new BilkurFixedColumn(plu, PluWidth),
            new BilkurFixedColumn(barcode, BarcodeWidth),
            new BilkurFixedColumn(name, NameWidth),
            new BilkurFixedColumn(price, PriceWidth));
    }
}
