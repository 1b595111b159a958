using System.Net;
using System.Text.Json;
using MiroRio.Core.Api;
using MiroRio.Core.Diagnostics;
using MiroRio.Core.Reporting;
using MiroRio.Core.Setup;

namespace MiroRio.Tests;

public sealed class ReportingTests : IDisposable
{
    private static readonly ClubApiOptions Backend = new(new Uri("http://127.0.0.1:5080"));
    private static readonly MachineInfo Machine = new("0123456789abcdef0123", "host",
        new OsInfo("macOS", "15.1", "arm64"), new HardwareInfo("M3", 8, 16384, 100000));

    private readonly FakeOps _ops = new();

    public void Dispose() => _ops.Dispose();

    private sealed class FixedMachine : IMachineInfoProvider
    {
        public int Calls { get; private set; }
        public Task<MachineInfo> CollectAsync(CancellationToken ct = default) { Calls++; return Task.FromResult(Machine); }
    }

    private sealed class FixedReports(bool delivered, string detail) : IReportService
    {
        public int Calls { get; private set; }
        public Task<ReportOutcome> SubmitAsync(SetupReport report, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(new ReportOutcome(delivered, detail));
        }
    }

    private SetupReporter Reporter(IReportService reports)
    {
        var engine = new SetupEngine([], _ops);
        engine.ActivatePlan(new SetupPlan(102, "hash-1", [new SetupStepPlanItem(StepIds.Git, true, 1)]));
        engine.Context.GitHubUsername = "camper";
        return new SetupReporter(engine, new FixedMachine(), reports, "1.2.3");
    }

    [Fact]
    public async Task Progress_is_posted_with_the_token_and_kept_locally_when_the_backend_refuses()
    {
        var backend = new FakeHttp(HttpStatusCode.OK);
        var local = new LocalJsonReportService(_ops);
        var delivered = await Reporter(new FallbackReportService(new HttpReportService(backend.Client(), Backend, () => "tok"), local)).ReportAsync();

        Assert.True(delivered.Delivered);
        Assert.Equal("http://127.0.0.1:5080/api/client/setup-report", backend.Requests.Single().RequestUri!.ToString());
        Assert.Equal("Bearer tok", backend.Requests.Single().Headers.Authorization?.ToString());
        using (var json = JsonDocument.Parse(backend.Bodies.Single()))
        {
            Assert.Equal(102, json.RootElement.GetProperty("event_id").GetInt32());
            Assert.Equal("hash-1", json.RootElement.GetProperty("configuration_hash").GetString());
        }

        var offline = new FakeHttp(0, failure: new HttpRequestException("offline"));
        var saved = await Reporter(new FallbackReportService(new HttpReportService(offline.Client(), Backend, () => "tok"), local)).ReportAsync();
        var path = _ops.HomePath("Library", "Application Support", "mirorio", "reports", "setup-report-0123456789ab.json");
        Assert.True(saved.Delivered);
        Assert.Equal("無法連線後端：offline已存到 " + local.DirectoryPath + "/setup-report-0123456789ab.json", saved.Detail);
        Assert.True(File.Exists(path));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, true, false, "已回報")]
    [InlineData(HttpStatusCode.Forbidden, false, false, "登入已失效")]
    [InlineData(HttpStatusCode.NotFound, false, false, "還沒開放")]
    [InlineData(HttpStatusCode.Conflict, false, true, "已更新")]
    [InlineData(HttpStatusCode.BadGateway, false, false, "HTTP 502")]
    public async Task Report_status_codes_keep_their_meaning(HttpStatusCode status, bool delivered, bool changed, string detail)
    {
        var outcome = await Reporter(new HttpReportService(new FakeHttp(status).Client(), Backend, () => "tok")).ReportAsync();

        Assert.Equal((delivered, changed), (outcome.Delivered, outcome.ConfigurationChanged));
        Assert.Contains(detail, outcome.Detail);
    }

    [Fact]
    public async Task Without_a_token_nothing_is_sent()
    {
        var http = new FakeHttp(HttpStatusCode.OK);
        Assert.False((await new HttpReportService(http.Client(), Backend, () => null).SubmitAsync(Build())).Delivered);
        Assert.False(await new HttpHeartbeatService(http.Client(), Backend, () => " ", new FixedMachine(), "1").SendAsync());
        Assert.Empty(http.Requests);
    }

    [Fact]
    public async Task Fallback_is_used_only_when_the_primary_fails()
    {
        var fallback = new FixedReports(true, "本機");
        Assert.Equal("主要", (await new FallbackReportService(new FixedReports(true, "主要"), fallback).SubmitAsync(Build())).Detail);
        Assert.Equal(0, fallback.Calls);

        var both = await new FallbackReportService(new FixedReports(false, "離線；"), new FixedReports(false, "磁碟滿")).SubmitAsync(Build());
        Assert.False(both.Delivered);
        Assert.Equal("離線；磁碟滿", both.Detail);

        var conflict = new HttpReportService(new FakeHttp(HttpStatusCode.Conflict).Client(), Backend, () => "tok");
        var saved = await new FallbackReportService(conflict, new FixedReports(true, "本機")).SubmitAsync(Build());
        Assert.True(saved.ConfigurationChanged);
    }

    [Fact]
    public void Report_lists_every_plan_step_in_snake_case_and_omits_nulls()
    {
        var results = new Dictionary<string, StepResult>
        {
            [StepIds.Git] = new(new StepOutcome(StepState.NeedsUserAction, "d", "2.39.5", "publickey-denied"), 42),
        };
        var json = Build(results).ToJson();

        using var document = JsonDocument.Parse(json);
        var steps = document.RootElement.GetProperty("steps");
        Assert.Equal("""{"id":"python","state":"unknown","duration_ms":0}""", JsonSerializer.Serialize(steps[0]));
        Assert.Equal("needs_user_action", steps[1].GetProperty("state").GetString());
        Assert.Equal("publickey-denied", steps[1].GetProperty("error_code").GetString());
        Assert.Equal(16384, document.RootElement.GetProperty("hardware").GetProperty("ram_mb").GetInt32());
        Assert.False(document.RootElement.TryGetProperty("network", out _));
        Assert.False(document.RootElement.GetProperty("hardware").TryGetProperty("model", out _));
    }

    private SetupReport Build(IReadOnlyDictionary<string, StepResult>? results = null)
    {
        var context = new StepContext(_ops)
        {
            ActivePlan = new SetupPlan(102, "h", [new SetupStepPlanItem(StepIds.Git, true, 2), new SetupStepPlanItem(StepIds.Python, false, 1)]),
        };
        return SetupReportBuilder.Build("1.2.3", Machine, context, results ?? new Dictionary<string, StepResult>(), DateTimeOffset.UnixEpoch);
    }

    [Fact]
    public async Task Heartbeat_collects_the_machine_id_once_and_sends_the_open_event()
    {
        var http = new FakeHttp(HttpStatusCode.OK);
        var machine = new FixedMachine();
        var eventId = (int?)null;
        var heartbeat = new HttpHeartbeatService(http.Client(), Backend, () => "tok", machine, "1.2.3", () => eventId);

        Assert.True(await heartbeat.SendAsync());
        eventId = 102;
        Assert.True(await heartbeat.SendAsync());

        Assert.Equal(1, machine.Calls);
        Assert.Equal("http://127.0.0.1:5080/api/client/heartbeat", http.Requests[1].RequestUri!.ToString());
        Assert.Equal("""{"machine_id":"0123456789abcdef0123","client_version":"1.2.3","event_id":102}""", http.Bodies[1]);
        Assert.False(await new HttpHeartbeatService(new FakeHttp(HttpStatusCode.Unauthorized).Client(), Backend, () => "tok", machine, "1").SendAsync());
    }
}
