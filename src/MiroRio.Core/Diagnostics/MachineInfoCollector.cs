/*
 * Builds a description of the current Windows or macOS device by running PowerShell, sysctl,
 * sw_vers, networksetup and ioreg through the injected platform operations and parsing what they
 * print. CollectAsync is the single entry point: it awaits each probe one after another, then
 * assembles OsInfo, HardwareInfo and MachineInfo from the results. Any platform other than Windows
 * takes the macOS path. The machine id is a SHA-256 hash of a hardware UUID, or of a
 * name-and-home-path fallback. Network adapters are parsed from JSON or text, classified by
 * substring, reordered by kind and capped.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Diagnostics;

/// <summary>
/// Gathers this device's `MachineInfo`: OS name / version / architecture,
/// CPU brand, core count, total memory, free disk, chassis vendor / model and network adapters.
///
/// Every probe is best-effort: a field that cannot be read (common under a restricted
/// corporate account) is left `null` rather than failing the collection.
/// </summary>
public sealed class MachineInfoCollector : IMachineInfoProvider
{
    /// <summary>Cap on how many adapters are reported.</summary>
    public const int MaxNetworkAdapters = 8;

    // Enough candidates that the prioritised cap still surfaces a Wi-Fi adapter on a busy VM or
    // dev box, where many physical adapters are enumerated before it.
    private const int AdapterScanLimit = 32;

    /// <summary>
    /// The statements are joined with "; " so that one RunShellAsync call prints a single
    /// compressed JSON object. ParseWindowsChassis reads its keys by these exact names, so renaming
    /// a key here means renaming it there too. Cores are summed over every Win32_Processor
    /// instance, which gives the total on multi-socket machines.
    /// </summary>
    internal static readonly string WindowsChassisScript = string.Join("; ", new[]
    {
        "$cs = Get-CimInstance Win32_ComputerSystem",
        "$bb = Get-CimInstance Win32_BaseBoard",
        "$cores = (Get-CimInstance Win32_Processor | Measure-Object -Property NumberOfCores -Sum).Sum",
        "[pscustomobject]@{ manufacturer = $cs.Manufacturer; model = $cs.Model; " +
        "board_vendor = $bb.Manufacturer; board_product = $bb.Product; " +
        "physical_cores = $cores } | ConvertTo-Json -Compress",
    });

    /// <summary>
    /// Only physical adapters are listed, and at most AdapterScanLimit of them. Their Name,
    /// AdapterType and Speed properties are the ones ParseWindowsAdapters looks up.
    /// </summary>
    internal static readonly string WindowsAdapterScript =
        $"@(Get-CimInstance Win32_NetworkAdapter -Filter 'PhysicalAdapter=True' | " +
        $"Select-Object -First {AdapterScanLimit} Name, AdapterType, Speed) | ConvertTo-Json -Compress";

    /// <summary>
    /// Every process run, platform check, home-directory lookup and disk query in this class goes
    /// through this field.
    /// </summary>
    private readonly IPlatformOps platformOps;

    public MachineInfoCollector(IPlatformOps ops)
    {
        platformOps = ops;
    }

    /// <summary>
    /// Probes run sequentially in the order written, and each one receives ct.
    /// </summary>
    public async Task<MachineInfo> CollectAsync(CancellationToken ct = default)
    {
        bool isWindows = platformOps.Platform == OsPlatform.Windows;

        (int? cores, string? manufacturer, string? model, var boardId) = await ChassisAsync(isWindows, ct);

        string rawId = await RawMachineIdAsync(isWindows, ct);
        // Only the hash reaches MachineInfo, never the raw UUID; the result is 64 lowercase hex
        // characters.
        string machineId = Hash(rawId);
        string deviceName = Environment.MachineName;

        string osName = isWindows ? "Windows" : "macOS";
        string osVersion = await OsVersionAsync(isWindows, ct);
        // The architecture enum name is lowercased, so X64 becomes "x64" and Arm64 becomes
        // "arm64".
        var os = new OsInfo(osName, osVersion,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());

        string? cpuName = await CpuNameAsync(isWindows, ct);
        int processorCount = Environment.ProcessorCount;
        long? totalMb = ToMegabytes(await TotalMemoryBytesAsync(isWindows, ct));
        // Free space is measured on the volume holding the home directory; a null byte count stays
        // null.
        long? freeMb = ToMegabytes(platformOps.FreeDiskSpaceBytes(platformOps.HomeDirectory));
        var networkAdapters = await NetworkAdaptersAsync(isWindows, ct);

        var hardware = new HardwareInfo(cpuName, processorCount, totalMb, freeMb,
            cores, manufacturer, model, boardId, networkAdapters);

        return new MachineInfo(machineId, deviceName, os, hardware);
    }

    /// <summary>
    /// Windows edition plus build (e.g. "11 Pro (10.0.22631)"): the OS `Caption` +
    /// `Version`, falling back to `OSVersion` if those are unreadable.
    /// </summary>
    private async Task<string> OsVersionAsync(bool isWindows, CancellationToken ct)
    {
        if (isWindows)
        {
            try
            {
                const string caption =
                    "(Get-CimInstance Win32_OperatingSystem).Caption";
                const string version =
                    "(Get-CimInstance Win32_OperatingSystem).Version";
                var captionRes = await platformOps.RunShellAsync(caption, ct: ct);
                var versionRes = await platformOps.RunShellAsync(version, ct: ct);
                // If the Version probe fails or prints nothing, the runtime's OSVersion is used in
                // its place.
                string read = versionRes.Success && versionRes.StandardOutput.Trim().Length > 0
                    ? versionRes.StandardOutput.Trim()
                    : Environment.OSVersion.Version.ToString();
                // A caption such as "Microsoft Windows 11 Pro" becomes "11 Pro", which yields "11
                // Pro (10.0.22631)".
                string display = captionRes.Success && captionRes.StandardOutput.Trim().Length > 0
                    ? StripWindowsCaptionPrefix(captionRes.StandardOutput.Trim())
                    : "";
                if (!string.IsNullOrEmpty(display))
                    return display + " (" + read + ")";

                // Without a caption, the build number picks the name: "10.0.22631" has Build
                // 22631, which is at least 22000, giving "Windows 11 (10.0.22631)". "10.0.19045"
                // gives "Windows 10 (10.0.19045)". An unparseable string is returned as it is.
                if (Version.TryParse(read, out var parsedVersion))
                    return (parsedVersion.Build >= 22_000 ? "Windows 11" : "Windows 10") + " (" + read + ")";

                return read;
            }
            catch { /* fall through */ }
        }
        else
        {
            var res = await platformOps.RunAsync("sw_vers", new[] { "-productVersion" }, ct: ct);
            if (res.Success && res.StandardOutput.Length > 0)
                return res.StandardOutput.Trim();
        }

        // Reached when the Windows probes throw, or when sw_vers fails or prints nothing.
        return Environment.OSVersion.Version.ToString();
    }

    /// <remarks>
    /// Drops the leading "Microsoft " and then "Windows " from the caption, keeping its
    /// edition text.
    /// </remarks>
    internal static string StripWindowsCaptionPrefix(string caption)
    {
        // The prefixes are checked in this order, each at most once. "Microsoft Windows 10
        // Enterprise" therefore becomes "10 Enterprise", and a caption that starts with "Windows "
        // also loses that prefix.
        foreach (var prefix in new[] { "Microsoft ", "Windows " })
        {
            if (caption.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                caption = caption[prefix.Length..];
            }
        }
        return caption.Trim();
    }

    private async Task<string?> CpuNameAsync(bool isWindows, CancellationToken ct)
    {
        ProcessResult result;
        if (isWindows)
            result = await platformOps.RunShellAsync("(Get-CimInstance Win32_Processor).Name", ct: ct);
        else
            result = await platformOps.RunAsync("sysctl", new[] { "-n", "machdep.cpu.brand_string" }, ct: ct);

        string value = result.StandardOutput.Trim();
        // Returns null when the process failed or printed only whitespace.
        return result.Success && value.Length > 0 ? value : null;
    }

    private async Task<(int? cores, string? manufacturer, string? model, string? boardId)>
        ChassisAsync(bool isWindows, CancellationToken ct)
    {
        if (isWindows)
        {
            var result = await platformOps.RunShellAsync(WindowsChassisScript, ct: ct);
            // A failed script yields the all-null tuple, the same as unparseable JSON.
            return result.Success ? ParseWindowsChassis(result.StandardOutput) : (null, null, null, null);
        }

        // With -n and two names, sysctl prints one value per line in the order asked for. That
        // makes lines[0] the physical core count and lines[1] the model identifier.
        var sysctl = await platformOps.RunAsync("sysctl",
            new[] { "-n", "hw.physicalcpu", "hw.model" }, ct: ct);
        if (!sysctl.Success)
            return (null, null, null, null);

        var lines = sysctl.StandardOutput.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A missing or non-integer first line leaves cores null; the model is still taken from the
        // second line.
        int? cores = lines.Length > 0 && int.TryParse(lines[0], out var parsedCores) ? parsedCores : null;
        // `hw.model` is the hardware identifier (e.g. "MacBookPro18,1") — there is no
        // machine-readable product name on macOS, so it stands in for the model.
        return (cores, "Apple", lines.Length > 1 ? lines[1] : null, null);
    }

    /// <summary>
    /// Malformed JSON returns all nulls. The board id joins the non-empty vendor and product with a
    /// space: a vendor alone gives just the vendor, and neither gives null.
    /// </summary>
    internal static (int? cores, string? manufacturer, string? model, string? boardId)
        ParseWindowsChassis(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            string? boardVendor = Text(root, "board_vendor");
            string? boardProduct = Text(root, "board_product");

            string boardId = string.Join(' ', new[] { boardVendor, boardProduct }
                .Where(part => !string.IsNullOrEmpty(part)));

            var coresValue = Number(root, "physical_cores");
            // A null, zero, negative or above-1024 core count becomes null; 16 stays 16.
            int? cores = coresValue is > 0 and <= 1_024 ? (int)coresValue.Value : null;

            return (cores, Text(root, "manufacturer"), Text(root, "model"),
                boardId.Length > 0 ? boardId : null);
        }
        catch (JsonException)
        {
            return (null, null, null, null);
        }
    }

    private async Task<IReadOnlyList<NetworkAdapterInfo>?> NetworkAdaptersAsync(
        bool isWindows, CancellationToken ct)
    {
        if (isWindows)
        {
            var result = await platformOps.RunShellAsync(WindowsAdapterScript, ct: ct);
            // A failed command returns null. An empty parse also ends as null through Prioritise,
            // so callers get null both for failure and for no adapters.
            return result.Success ? Prioritise(ParseWindowsAdapters(result.StandardOutput)) : null;
        }

        var portsResult = await platformOps.RunAsync("networksetup",
            new[] { "-listallhardwareports" }, ct: ct);
        return portsResult.Success ? Prioritise(ParseMacAdapters(portsResult.StandardOutput)) : null;
    }

    /// <remarks>
    /// Wi-Fi first, then Ethernet, Thunderbolt, Bluetooth and everything else, before the
    /// MaxNetworkAdapters cap is applied.
    /// </remarks>
    internal static IReadOnlyList<NetworkAdapterInfo>? Prioritise(List<NetworkAdapterInfo> adapters)
    {
        // OrderBy is stable, so adapters of the same kind keep their enumeration order. Ten
        // Ethernet adapters followed by one Wi-Fi adapter come out as the Wi-Fi adapter and then
        // the first seven Ethernet adapters.
        if (adapters.Count == 0)
            return null;

        return adapters
            .OrderBy(adapter => adapter.Kind switch
            {
                "wifi" => 0,
                "ethernet" => 1,
                "thunderbolt" => 2,
                "bluetooth" => 3,
                _ => 4,
            })
            .Take(MaxNetworkAdapters)
            .ToList();
    }

    internal static List<NetworkAdapterInfo> ParseWindowsAdapters(string json)
    {
        var adapters = new List<NetworkAdapterInfo>();
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // ConvertTo-Json collapses a one-element array to a bare object.
            foreach (var element in root.ValueKind == JsonValueKind.Array
                         ? root.EnumerateArray() : Single(root))
            {
                // Non-object entries, such as nulls in the array, are skipped.
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                string? name = Text(element, "Name");
                string? adapterType = Text(element, "AdapterType");
                long? speedBps = Number(element, "Speed");
                // Name and type are classified together. Speed in bits per second becomes whole
                // Mbps by integer division, so 1000000000 gives 1000; a missing, zero or negative
                // speed gives null.
                adapters.Add(new NetworkAdapterInfo(
                    name,
                    ClassifyAdapter(name + " " + adapterType),
                    speedBps is > 0 ? speedBps / 1_000_000 : null));
            }
        }
        catch (JsonException)
        {
            // fall through: no adapters
        }
        return adapters;
    }

    /// <summary>
    /// Reads only lines that start with "Hardware Port:" after trimming, so "Hardware Port: Wi-Fi"
    /// gives an adapter named "Wi-Fi" of kind wifi. This output carries no speed, so none is set.
    /// </summary>
    internal static List<NetworkAdapterInfo> ParseMacAdapters(string output)
    {
        var adapters = new List<NetworkAdapterInfo>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("Hardware Port:", StringComparison.Ordinal))
                continue;
            string name = line["Hardware Port:".Length..].Trim();
            if (name.Length == 0)
                continue;
            adapters.Add(new NetworkAdapterInfo(name, ClassifyAdapter(name)));
        }
        return adapters;
    }

    /// <summary>
    /// Tests run in order and the first match wins, so "Thunderbolt Ethernet Slot 1" is classified
    /// "thunderbolt", not "ethernet". " lan" needs a leading space, so it matches "lan" only at the
    /// start of a word after a space.
    /// </summary>
    internal static string ClassifyAdapter(string description)
    {
        string value = description.ToLowerInvariant();
        if (value.Contains("wi-fi") || value.Contains("wifi")
            || value.Contains("wireless") || value.Contains("802.11"))
            return "wifi";
        if (value.Contains("bluetooth"))
            return "bluetooth";
        if (value.Contains("thunderbolt"))
            return "thunderbolt";
        if (value.Contains("ethernet") || value.Contains("gbe") || value.Contains(" lan"))
            return "ethernet";
        return "other";
    }

    /// <summary>
    /// Wraps a lone object so the foreach treats object and array roots the same way.
    /// </summary>
    private static IEnumerable<JsonElement> Single(JsonElement element) { yield return element; }

    /// <summary>
    /// Returns null for a missing, non-string, null or empty property; otherwise the value is
    /// trimmed, so a whitespace-only value comes back as "".
    /// </summary>
    private static string? Text(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        string? text = value.GetString();
        return string.IsNullOrEmpty(text) ? null : text.Trim();
    }

    /// <summary>
    /// Accepts a JSON number that fits Int64 without a fraction, or a string holding an integer;
    /// 2.5 or "abc" yields null.
    /// </summary>
    private static long? Number(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            return null;
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                return value.TryGetInt64(out long number) ? number : null;
            case JsonValueKind.String:
                return long.TryParse(value.GetString(), out long parsed) ? parsed : null;
            default:
                return null;
        }
    }

    private async Task<long?> TotalMemoryBytesAsync(bool isWindows, CancellationToken ct)
    {
        const string windowsScript =
            "(Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory";

        ProcessResult result = isWindows
            ? await platformOps.RunShellAsync(windowsScript, ct: ct)
            : await platformOps.RunAsync("sysctl", new[] { "-n", "hw.memsize" }, ct: ct);

        // The trimmed output must be a plain integer byte count; 17179869184 bytes later becomes
        // 16384 MB.
        return result.Success && long.TryParse(result.StandardOutput.Trim(), out long bytes)
            ? bytes
            : null;
    }

    /// <summary>
    /// The Windows UUID comes from Win32_ComputerSystemProduct and the macOS one from ioreg's
    /// IOPlatformUUID. The fallback string changes if the device is renamed or the home path
    /// differs, which would give a different hashed id.
    /// </summary>
    private async Task<string> RawMachineIdAsync(bool isWindows, CancellationToken ct)
    {
        if (isWindows)
        {
            const string script = "(Get-CimInstance Win32_ComputerSystemProduct).UUID";
            var result = await platformOps.RunShellAsync(script, ct: ct);
            string value = result.StandardOutput.Trim();
            if (result.Success && value.Length > 0)
                return value;
        }
        else
        {
            var result = await platformOps.RunAsync("ioreg",
                new[] { "-rd1", "-c", "IOPlatformExpertDevice" }, ct: ct);
            if (result.Success)
            {
                string? uuid = ExtractIoRegValue(result.StandardOutput, "IOPlatformUUID");
                if (uuid != null)
                    return uuid;
            }
        }

        // Fallback: the device name plus the per-user home path.
        return Environment.MachineName + "|" + platformOps.HomeDirectory;
    }

    /// <summary>
    /// Finds the quoted key, then the first '=' after it, then the next quoted string. A line like
    /// "IOPlatformUUID" = "ABC-123" gives ABC-123. The first such line wins, and lines with no
    /// quoted value after the key are skipped.
    /// </summary>
    internal static string? ExtractIoRegValue(string output, string key)
    {
        foreach (string line in output.Split('\n'))
        {
            int keyIndex = line.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0)
                continue;

            int equals = line.IndexOf('=', keyIndex);
            int openQuote = line.IndexOf('"', equals + 1);
            if (openQuote < 0)
                continue;

            int closeQuote = line.IndexOf('"', openQuote + 1);
            if (closeQuote > openQuote)
                return line[(openQuote + 1)..closeQuote];
        }
        return null;
    }

    private static string Hash(string raw)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // A 32-byte SHA-256 digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// Integer division truncates, so 1572864 bytes is 1 MB and anything under 1048576 bytes is 0.
    /// </summary>
    private static long? ToMegabytes(long? bytes) =>
        bytes is null ? null : bytes.Value / (1024L * 1024L);
}
