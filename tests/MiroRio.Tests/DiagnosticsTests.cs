using System.Net;
using System.Text.Json;
using MiroRio.Core.Diagnostics;
using MiroRio.Core.Platform;
using MiroRio.Core.Reporting;
using MiroRio.Core.Setup;

namespace MiroRio.Tests;

public sealed class DiagnosticsTests
{
    [Fact]
    public async Task The_report_carries_what_the_collectors_find_on_this_machine()
    {
        var home = Directory.CreateTempSubdirectory("mirorio-diag-").FullName;
        try
        {
            var ops = new PlatformOps(home);
            var reporter = new SetupReporter(new SetupEngine([], ops), new MachineInfoCollector(ops), new LocalJsonReportService(ops), "1.2.3",
                new EnvironmentInfoCollector(ops), new NetworkProbe(new FakeHttp(HttpStatusCode.OK).Client(), new Uri("http://127.0.0.1:1")),
                new EnvironmentVariablesCollector(ops));

            using var report = JsonDocument.Parse(await reporter.BuildJsonAsync());
            var root = report.RootElement;

            Assert.Matches("^[0-9a-f]{64}$", root.GetProperty("machine_id").GetString());
            Assert.Equal(Environment.ProcessorCount, root.GetProperty("hardware").GetProperty("cores").GetInt32());
            Assert.Equal(Environment.UserName, root.GetProperty("environment").GetProperty("user_name").GetString());
            Assert.Equal(6, root.GetProperty("network").GetProperty("reachability").GetArrayLength());
            // Where this process may open an ICMP socket, the loopback backend is the first and last hop.
            if (root.GetProperty("network").TryGetProperty("traceroute", out var trace))
            {
                Assert.True(trace.GetProperty("reached_target").GetBoolean());
                Assert.Equal(1, trace.GetProperty("hops").GetArrayLength());
            }
            Assert.Equal(Environment.GetEnvironmentVariable("PATH"),
                root.GetProperty("environment_variables").GetProperty("process").GetProperty("path").GetString());
            Assert.Equal(8, root.GetProperty("steps").GetArrayLength());
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task The_shell_version_is_that_of_the_shell_named()
    {
        using var ops = new FakeOps();
        ops.Answers["printf %s \"$SHELL\""] = FakeOps.Ok("/bin/bash");
        ops.Answers["/bin/bash --version"] = FakeOps.Ok("GNU bash, version 5.2.15(1)-release\nCopyright");
        ops.Answers["zsh --version"] = FakeOps.Ok("zsh 5.9");

        var (environment, _) = await new EnvironmentInfoCollector(ops).CollectAsync();

        Assert.Equal(("/bin/bash", "GNU bash, version 5.2.15(1)-release"), (environment.Shell, environment.ShellVersion));
    }

    [Fact]
    public async Task Variables_are_capped_per_value_and_per_scope_and_empty_scopes_are_null()
    {
        using var ops = new FakeOps();
        for (var i = 0; i < 205; i++) ops.UserVariables[$"V{i:000}"] = "x";
        ops.UserVariables["Path"] = new string('p', EnvironmentVariablesCollector.MaxValueLength + 1);

        var info = await new EnvironmentVariablesCollector(ops).CollectAsync();

        Assert.Equal(EnvironmentVariablesCollector.MaxVariables, info.User.Variables.Count);
        Assert.True(info.User.Truncated);
        Assert.Equal(new string('p', EnvironmentVariablesCollector.MaxValueLength) + "…（已截斷）", info.User.Path);
        Assert.Null(info.Machine);
    }

    [Fact]
    public void Windows_chassis_and_adapters_are_parsed_including_a_single_object()
    {
        Assert.Equal((8, "LENOVO", "21K5", "LENOVO SDK0T76479"), MachineInfoCollector.ParseWindowsChassis(
            """{"manufacturer":"LENOVO","model":"21K5","board_vendor":"LENOVO","board_product":"SDK0T76479","physical_cores":"8"}"""));
        Assert.Equal((null, null, null, null), MachineInfoCollector.ParseWindowsChassis("""{"physical_cores":0}"""));
        Assert.Equal((null, null, null, null), MachineInfoCollector.ParseWindowsChassis("not json"));

        Assert.Equal([new NetworkAdapterInfo("Intel(R) Wi-Fi 6E AX211", "wifi", 866)],
            MachineInfoCollector.ParseWindowsAdapters("""{"Name":"Intel(R) Wi-Fi 6E AX211","AdapterType":"Ethernet 802.3","Speed":866700000}"""));
        Assert.Equal(["ethernet", "bluetooth"], MachineInfoCollector.ParseWindowsAdapters(
            """[{"Name":"Realtek PCIe GbE","Speed":null},{"Name":"Bluetooth Device (PAN)"}]""").Select(a => a.Kind));
    }

    [Fact]
    public void Mac_ports_are_parsed_and_adapters_put_wifi_first_within_the_cap()
    {
        var ports = MachineInfoCollector.ParseMacAdapters(
            "Hardware Port: Thunderbolt Bridge\nDevice: bridge0\n\nHardware Port: Wi-Fi\nDevice: en0\nHardware Port: \n");
        Assert.Equal([new NetworkAdapterInfo("Thunderbolt Bridge", "thunderbolt"), new NetworkAdapterInfo("Wi-Fi", "wifi")], ports);

        var many = Enumerable.Range(0, 10).Select(i => new NetworkAdapterInfo($"vm{i}", "other")).Append(new NetworkAdapterInfo("Wi-Fi", "wifi")).ToList();
        var kept = MachineInfoCollector.Prioritise(many)!;
        Assert.Equal(MachineInfoCollector.MaxNetworkAdapters, kept.Count);
        Assert.Equal("Wi-Fi", kept[0].Name);
        Assert.Null(MachineInfoCollector.Prioritise([]));
    }

    [Fact]
    public void Ioreg_value_and_windows_caption_are_read()
    {
        Assert.Equal("ABCD-1234", MachineInfoCollector.ExtractIoRegValue(
            "  \"IOPlatformSerialNumber\" = \"C02\"\n  \"IOPlatformUUID\" = \"ABCD-1234\"\n", "IOPlatformUUID"));
        Assert.Null(MachineInfoCollector.ExtractIoRegValue("\"IOPlatformUUID\" = <00>", "IOPlatformUUID"));
        Assert.Equal("11 Pro", MachineInfoCollector.StripWindowsCaptionPrefix("Microsoft Windows 11 Pro"));
    }

    [Theory]
    [InlineData("http://user:secret@proxy.corp:3128", "http://proxy.corp:3128")]
    [InlineData("proxy.corp:8080", "http://proxy.corp:8080")]
    [InlineData("https://proxy.corp", "https://proxy.corp")]
    [InlineData("http://", null)]
    [InlineData(" ", null)]
    public void Proxy_is_reported_without_credentials(string proxy, string? expected) =>
        Assert.Equal(expected, NetworkProbe.Sanitise(proxy));
}
