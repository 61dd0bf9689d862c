namespace Drabeno.LocalCore.WhatsApp;

// Bir sohbetin kalıcı satırı (Dapper eşlemesi).
public sealed class WhatsAppConversationRow
{
    public string?   PhoneNormalized { get; set; }
    /// <summary>
    /// Holds the raw chat id as received. PhoneNormalized is kept separately and may be null.
    /// </summary>
    public string    ChatKey         { get; set; } = string.Empty; // ham wa_chat_id
    // ÇOK ŞUBE: sohbet kiracı ve şubeye göre ayrıktır.
    public string    TenantId        { get; set; } = string.Empty;
    public string    BranchId        { get; set; } = string.Empty;
    public string?   DisplayName     { get; set; }
    public string?   CustomerId      { get; set; } // çözülmüş müşteri (varsa)
    public string?   PendingJson     { get; set; }
    public long      NeedsStaff      { get; set; }
    public string?   BotPausedUntil  { get; set; }
    public string?   PausedByUserId  { get; set; }
    public string?   LastInboundAt   { get; set; }

    public string Id        { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
}
