/*
 * Immutable records describe a machine's identity, operating system and hardware for diagnostics,
 * with MachineInfo nesting OsInfo and HardwareInfo; only MachineInfo's four properties get
 * explicit snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace MiroRio.Core.Diagnostics;

public sealed record OsInfo(string Platform, string Version, string Arch);

public sealed record NetworkAdapterInfo(string Name, string Kind, long? SpeedMbps = null);

/// <summary>
/// The trailing optional parameters default to null, so callers can omit details they could not
/// read.
/// </summary>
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
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("os")] OsInfo Os,
    [property: JsonPropertyName("hardware")] HardwareInfo Hardware);
