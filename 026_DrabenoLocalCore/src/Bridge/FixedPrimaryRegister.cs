/*
 * Reports the primary flag passed at construction, without looking at configuration or the
 * database.
 */
namespace Drabeno.LocalCore.Bridge;

/// <summary>Kayıt yolunu sabit değerle verir.</summary>
internal sealed class FixedPrimaryRegister : IBridgePrimaryRegister
{
    private readonly bool _value;

    public FixedPrimaryRegister(bool value)
    {
        _value = value;
    }

    public bool IsPrimary() => _value;
}
