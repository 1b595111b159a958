namespace MiroRio.Core.Diagnostics;
/// <summary>OS/hardware description for the report's machine section.</summary>
public interface IMachineInfoProvider
{
    /// <summary>Collects the machine section.</summary>
    Task<MachineInfo> CollectAsync(CancellationToken ct = default);
}
