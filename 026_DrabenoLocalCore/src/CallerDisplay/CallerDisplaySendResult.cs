/*
 * Outcome of one send: Ok carries no error, while Fail carries the message that MarkFailedAsync
 * stores.
 */
namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>Çağrı ekranına tek bir gönderimin sonucu.</summary>
public sealed record CallerDisplaySendResult(bool Success, string? Error)
{
    public static CallerDisplaySendResult Ok() => new(true, null);

    public static CallerDisplaySendResult Fail(string error) => new(false, error);
}
