using System.Collections.Generic;

namespace Drabeno.Sync.Contracts.Payloads;
public sealed class RestaurantCheckTimelineV1
{
    /// <summary>
    /// These caps bound the payload size; anything beyond them is dropped and marked through
    /// EventsTruncated.
    /// </summary>
    public const int MaxEvents = 300;
    public const int MaxItemsPerEvent = 30;
    /// <summary>Üst sınırdan YA DA olay başına ürün üst sınırlarından kırpıldı mı? Üst sınırlar GENİŞLETİLMEZ; artan veri bu bayrakla
    /// dürüstçe ifade edilir.</summary>
    public bool EventsTruncated { get; set; }
    /// <summary>
    /// Check and Events start out as empty instances, so a fresh timeline serialises with objects
    /// present rather than null.
    /// </summary>
    public TimelineCheckV1 Check { get; set; } = new();
    public List<TimelineEventV1> Events { get; set; } = new();
}
