namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// StockAI 설정 — <c>appsettings.json</c>의 <c>StockAi</c> 섹션에서 바인딩.
/// AI는 부가 기능이므로 기본값은 비활성화이며, 섹션이 없으면 <see cref="Disabled"/>로 폴백합니다.
/// </summary>
/// <param name="Enabled">StockAI 기능 사용 여부.</param>
/// <param name="BaseUrl">로컬 Ollama 게이트웨이 URL.</param>
/// <param name="Model"><c>ollama pull</c>로 받아둔 모델 태그.</param>
/// <param name="TimeoutSeconds">Ollama 호출 타임아웃.</param>
/// <param name="Temperature">생성 온도.</param>
/// <param name="NumCtx">컨텍스트 길이.</param>
/// <param name="PreviewTtlMinutes">미리보기 유효 시간(분).</param>
/// <param name="MaxMessagesPerMinute">분당 메시지 전송 한도.</param>
public sealed record StockAiOptions(
    bool Enabled,
    string BaseUrl,
    string Model,
    int TimeoutSeconds,
    double Temperature,
    int NumCtx,
    int PreviewTtlMinutes,
    int MaxMessagesPerMinute)
{
    public const string SectionName = "StockAi";

    /// <summary>비활성 기본값 — 섹션 누락 시 폴백.</summary>
    public static StockAiOptions Disabled { get; } = new(
        Enabled: false,
        BaseUrl: "http://127.0.0.1:11434",
        Model: "qwen3:8b",
        TimeoutSeconds: 60,
        Temperature: 0.1,
        NumCtx: 4096,
        PreviewTtlMinutes: 10,
        MaxMessagesPerMinute: 30);

    public static StockAiOptions FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // A missing section yields an empty section, not null, so every field takes its Disabled
        // default. A value that cannot be converted throws.
        var section = configuration.GetSection(SectionName);
        var d = Disabled;
        // Preview lifetime is clamped to 1–60 minutes (0 becomes 1, 120 becomes 60), and the
        // message limit is at least 1. BaseUrl and Model fall back only when the key is absent; a
        // present but empty value is kept.
        return new StockAiOptions(
            Enabled: section.GetValue(nameof(Enabled), d.Enabled),
            BaseUrl: section[nameof(BaseUrl)] ?? d.BaseUrl,
            Model: section[nameof(Model)] ?? d.Model,
            TimeoutSeconds: section.GetValue(nameof(TimeoutSeconds), d.TimeoutSeconds),
            Temperature: section.GetValue(nameof(Temperature), d.Temperature),
            NumCtx: section.GetValue(nameof(NumCtx), d.NumCtx),
            PreviewTtlMinutes: Math.Clamp(section.GetValue(nameof(PreviewTtlMinutes), d.PreviewTtlMinutes), 1, 60),
            MaxMessagesPerMinute: Math.Max(1, section.GetValue(nameof(MaxMessagesPerMinute), d.MaxMessagesPerMinute)));
    }
}
