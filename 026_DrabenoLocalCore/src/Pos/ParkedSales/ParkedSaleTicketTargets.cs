/*
 * Names the two ticket targets, and IsValid accepts only these exact uppercase strings.
 */
namespace Drabeno.LocalCore.Pos.ParkedSales;

public static class ParkedSaleTicketTargets
{
    public const string Receipt = "RECEIPT";
    public const string Label = "LABEL";

    public static bool IsValid(string value) =>
        value == Receipt || value == Label;
}
