namespace Drabeno.LocalCore.EInvoice.HizliEConnect;

// eConnect yanıt/istek gövdeleri: IHizliEConnectApi'nin adlandırdığı tipler, yalnız çağıranların kullandığı alanlarla.

/// <summary>Login yanıtı: oturum anahtarı ve mükellef (satıcı) firma bilgisi.</summary>
public sealed class LoginOutput
{
    public string? Token { get; set; }
    public string? VknTckn { get; set; }
    public string? Unvan { get; set; }
    public string? VergiDairesi { get; set; }
    public string? EFaturaGb { get; set; }
    public int? SubeKodu { get; set; }
}

/// <summary>GİB kullanıcı listesi (mükellef etiketleri).</summary>
public sealed class GibUserList
{
    public bool IsSucceeded { get; set; }
    public string? Message { get; set; }
    public List<GibUser>? GibUserLists { get; set; }
}

public sealed class GibUser
{
    public string? Alias { get; set; }
    public string? Title { get; set; }
}

/// <summary>Gönderilen tek belgenin sonucu.</summary>
public sealed class OutputInvoiceModel
{
    public bool IsSucceeded { get; set; }
    public string? Message { get; set; }
}

public sealed class DocumentList
{
    public bool IsSucceeded { get; set; }
    public string? Message { get; set; }
    public List<EConnectDocument>? Documents { get; set; }
}

/// <summary>Belge dosyası (PDF/HTML).</summary>
public sealed class DocumentContent
{
    public bool IsSucceeded { get; set; }
    public string? Message { get; set; }
    public byte[]? DocumentFile { get; set; }
}

/// <summary>Serideki son belge numarası.</summary>
public sealed class InvoiceIdAndDateModel
{
    public bool IsSucceeded { get; set; }
    public string? Message { get; set; }
    public string? InvoiceId { get; set; }
}

public sealed class ResponseMessage
{
    public bool IsSucceeded { get; set; }
    public string? Message { get; set; }
}

/// <summary>e-Arşiv iptal isteği.</summary>
public sealed class CancelDocumentInput
{
    public int AppType { get; set; }
    public string? DocumentUuid { get; set; }
    public string? CancelReason { get; set; }
    public string? CancelDate { get; set; }
    public string? FaturaNo { get; set; }
}

/// <summary>Kontör bilgisi.</summary>
public sealed class CreditInfo
{
    public bool IsSucceeded { get; set; }
    public decimal RemainCredit { get; set; }
    public decimal TotalCredit { get; set; }
}

/// <summary>Gelen kutusu sorgusu; bu istemcide gelen kutusu yok.</summary>
public sealed class GetDocumentListQuery;

/// <summary>Gelen belgeye uygulama yanıtı; bu istemcide gelen kutusu yok.</summary>
public sealed class SendApplicationResponseInput;
