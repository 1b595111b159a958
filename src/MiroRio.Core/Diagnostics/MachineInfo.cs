namespace MiroRio.Core.Diagnostics;

public sealed record OsInfo(string Platform, string Version, string Arch);

public sealed record NetworkAdapterInfo(string Name, string Kind, long? SpeedMbps = null);

public sealed record HardwareInfo(
    string Cpu,
    int Cores,
    long? RamMb,
    long? DiskFreeMb,
    int? PhysicalCores = null,
    string? Manufacturer = null,
    string? Model = null,
    string? Motherboard = null,
    IReadOnlyList<NetworkAdapterInfo>? NetworkAdapters = null);

public sealed record MachineInfo(
    [property: System.Text.Json.Serialization.JsonPropertyName("machine_id")] string MachineId,
    [property: System.Text.Json.Serialization.JsonPropertyName("hostname")] string Hostname,
    [property: System.Text.Json.Serialization.JsonPropertyName("os")] OsInfo Os,
    [property: System.Text.Json.Serialization.JsonPropertyName("hardware")] HardwareInfo Hardware);
