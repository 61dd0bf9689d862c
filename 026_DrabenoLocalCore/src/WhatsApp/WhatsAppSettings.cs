/*
 * Holds the channel's bot and ordering switches with their defaults. By default the bot is on,
 * delivery, pickup, cash and card are all allowed, and ordering is not paused.
 */
namespace Drabeno.LocalCore.WhatsApp;

public sealed class WhatsAppSettings
{
    public bool     BotEnabled        { get; set; } = true;
    public bool     AllowDelivery     { get; set; } = true;
    public bool     AllowPickup       { get; set; } = true;
    public bool     AllowCash         { get; set; } = true;
    public bool     AllowCard         { get; set; } = true;
    public bool     OrderingPaused    { get; set; }
    /// <summary>Yalnız bitiş anı ise. Null/geçersiz değer süresiz duraklatmadır.</summary>
    public string?  OrderingPausedUntil { get; set; }
    /// <summary>
    /// Paused only when the flag is set and the end time is missing, unparseable, or later than
    /// now. With the flag on and an end time an hour ago, the result is false. A timestamp without
    /// an offset is read as UTC.
    /// </summary>
    public bool IsOrderingPaused(DateTimeOffset now) => OrderingPaused &&
        (OrderingPausedUntil == null || !DateTimeOffset.TryParse(OrderingPausedUntil,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var until) || until > now);

    /// <summary>
    /// Minute-based limits, defaulting to 30, 60 and 15.
    /// </summary>
    public long     StaffPauseMinutes { get; set; } = 30;
    public long     DraftTtlMinutes   { get; set; } = 60;
    public long     StaleMessageMinutes { get; set; } = 15;
    public string?  WelcomeText       { get; set; }
}
