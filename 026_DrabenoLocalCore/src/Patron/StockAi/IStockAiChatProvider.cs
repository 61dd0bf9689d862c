namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>Stok girişi metninden tek bir JSON nesnesi üreten sohbet modeli.</summary>
public interface IStockAiChatProvider
{
    bool Enabled { get; }
    Task<string?> CompleteJsonAsync(string systemPrompt, string userText, CancellationToken ct);
}
