namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Patron uzaktan erişimini etkinleştirme isteği.
/// </summary>
public sealed record PatronEnableRequest(
    string StoreName,
    string PatronEmail,
    string TemporaryPassword);
