namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>Which local table a cloud-link order id points at.</summary>
public enum CloudLinkOrderSource
{
    Package,
    Restaurant
}
