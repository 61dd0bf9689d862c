/*
 * Contract that describes the known components as heartbeat entries.
 */
namespace Drabeno.LocalCore.Components;

public interface IComponentInventory
{
    IReadOnlyList<ComponentHeartbeat> Describe();
}
