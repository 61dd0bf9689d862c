namespace Drabeno.LocalCore.Security.Update;

/// <summary>Yarım kalmış kurulumun artıklarını onarır.</summary>
public interface IInstallerRepair
{
    void Repair(string reason);
}
