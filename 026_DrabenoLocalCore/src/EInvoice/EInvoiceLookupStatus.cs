namespace Drabeno.LocalCore.EInvoice;

/// <summary>Mükellef kayıt sonucu.</summary>
public enum EInvoiceLookupStatus { EFatura, EArsiv, Unavailable }
