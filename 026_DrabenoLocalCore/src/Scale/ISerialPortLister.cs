namespace Drabeno.DeviceSdk.Scale;

/// <summary>Bilgisayardaki seri portlarin adlari (<c>Drabeno.LocalCore.Scale.SerialPortLister</c>).</summary>
public interface ISerialPortLister
{
    IReadOnlyList<string> ListPorts();
}
