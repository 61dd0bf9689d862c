/*
 * Holds two plain data shapes: one stored message within a conversation, and one outbound message
 * waiting in the send queue, which carries the chat key alongside the conversation id.
 */
namespace Drabeno.LocalCore.WhatsApp;

// Bir sohbetteki tek mesajın kalıcı satırı.
public sealed class WhatsAppMessageRow
{
    public string  Id              { get; set; } = string.Empty;
    public string  ConversationId  { get; set; } = string.Empty;
    public string  Direction       { get; set; } = string.Empty;
    public string  Author          { get; set; } = string.Empty;
    /// <summary>
    /// New rows start as the text kind unless a caller sets another value.
    /// </summary>
    public string  Kind            { get; set; } = "text";
    /// <summary>
    /// Both external ids are nullable, so a row may lack either one.
    /// </summary>
    public string? WaMessageId     { get; set; }
    public string? ClientMessageId { get; set; }
    public string? Body            { get; set; }
    public string? SendStatus      { get; set; }
    public string  CreatedAt       { get; set; } = string.Empty;
}

/// <summary>Gönderim kuyruğundaki bir giden mesaj.</summary>
public sealed class OutboundQueueItem
{
    public string Id             { get; set; } = string.Empty;
    public string ConversationId { get; set; } = string.Empty;
    public string ChatKey        { get; set; } = string.Empty;
    public string? ClientMessageId { get; set; }
    public string? Body            { get; set; }
    public string CreatedAt        { get; set; } = string.Empty;
}
