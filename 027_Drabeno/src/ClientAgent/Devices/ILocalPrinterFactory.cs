using Drabeno.DeviceSdk.Printing;

namespace Drabeno.ClientAgent.Devices;

/// <summary>Builds the local printer a relayed print job names; null when its connection type is not served here.</summary>
public interface ILocalPrinterFactory
{
    IPosPrinter? Create(AgentPrintJob job);
}
