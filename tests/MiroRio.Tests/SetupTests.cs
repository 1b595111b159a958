using System.Net;
using MiroRio.Core.Api;
using MiroRio.Core.Platform;
using MiroRio.Core.Setup;
using MiroRio.Core.Setup.Steps;

namespace MiroRio.Tests;

public sealed class SetupTests : IDisposable
{
    private const string Key = "sk-or-v1-0123456789abcdef";
    private readonly FakeOps _ops = new();

    public void Dispose() => _ops.Dispose();

    private StepContext Context() => new(_ops);

    [Fact]
    public async Task Engine_records_each_outcome_and_allows_one_acquisition_at_a_time()
    {
        _ops.Answers["git --version"] = FakeOps.Ok("git version 2.39.5\n");
        var engine = new SetupEngine(SetupSteps.CreateAll(new OpenRouterApi(new HttpClient())), _ops);
        var git = SetupStepCatalog.All.Single(step => step.Id == StepIds.Git);
        var vscode = SetupStepCatalog.All.Single(step => step.Id == StepIds.VsCode);

        var detected = await engine.DetectAsync(git);
        var executed = await engine.ExecuteAsync(vscode, log: null);

        Assert.Equal((StepState.Missing, "2.39.5"), (detected.State, detected.Version));
        Assert.Same(detected, engine.Results[StepIds.Git].Outcome);
        Assert.Equal(StepState.Failed, executed.State);
        Assert.Same(executed, engine.Results[StepIds.VsCode].Outcome);
        using (await engine.AcquireExclusiveAsync())
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => engine.AcquireExclusiveAsync());
        }
        using var again = await engine.AcquireExclusiveAsync();
    }

    [Fact]
    public void A_plan_resolves_to_its_known_steps_in_position_order()
    {
        var plan = new SetupPlan(1, "h", [new("git", true, 3), new("teleport", true, 1), new("openrouter-key", true, 2)]);
        var context = Context();

        Assert.Equal(["openrouter-key", "git"], SetupPlanResolver.Resolve(plan).Steps.Select(s => s.Id));
        Assert.Equal(SetupSteps.CreateAll(new OpenRouterApi(new HttpClient())).Select(s => s.Id), context.ActiveSteps.Select(s => s.Id));
        context.ActivePlan = plan;
        Assert.Equal(2, context.ActiveSteps.Count);
    }

    [Fact]
    public void Tool_output_is_classified_by_precedence_and_status_codes_only_as_whole_numbers()
    {
        Assert.Equal("command-not-found", ToolOutput.Classify(new ProcessResult(-1, "", "", NotFound: true)));
        Assert.Equal("command-not-found", ToolOutput.Classify(FakeOps.Fail("zsh: command not found: claude")));
        Assert.Equal("publickey-denied", ToolOutput.Classify(FakeOps.Fail("git@github.com: Permission denied (publickey). 401")));
        Assert.Equal("wrong-provider", ToolOutput.Classify(FakeOps.Fail("API Error: 401 Invalid API key · https://api.anthropic.com")));
        Assert.Equal("429", ToolOutput.Classify(FakeOps.Fail("Rate limit exceeded")));
        Assert.Equal("401", ToolOutput.Classify(FakeOps.Fail("HTTP 401 unauthorized")));
        Assert.Null(ToolOutput.Classify(FakeOps.Fail("request 14010 took 4290 ms")));
        Assert.Equal("3.9.6", ToolOutput.ParseVersion("Python 3.9.6"));
        Assert.Null(ToolOutput.ParseVersion("ABC123None 20260811"));
        Assert.Equal("octocat", ToolOutput.ParseGitHubUsername("Hi octocat! You've successfully authenticated"));
    }

    [Theory]
    [InlineData("Python 3.8.10", StepState.NeedsUserAction, "python-too-old")]
    [InlineData("Python", StepState.NeedsUserAction, null)]
    [InlineData("Python 3.12.1", StepState.Ok, null)]
    [InlineData(null, StepState.Missing, "command-not-found")]
    public async Task Python_is_judged_by_its_version(string? output, StepState state, string? errorCode)
    {
        if (output is not null) _ops.Answers["python3 --version"] = FakeOps.Ok(output);

        var outcome = await new PythonStep().DetectAsync(Context(), default);

        Assert.Equal((state, errorCode), (outcome.State, outcome.ErrorCode));
    }

    [Fact]
    public async Task EnvVarStep_names_every_wrong_variable()
    {
        _ops.UserVariables[AnthropicEnvironment.BaseUrl] = "https://openrouter.ai/api/v1";
        _ops.UserVariables[AnthropicEnvironment.AuthToken] = "sk-ant-123";

        var outcome = await new EnvVarStep().DetectAsync(Context(), default);

        Assert.Equal(StepState.Missing, outcome.State);
        Assert.Equal("ANTHROPIC_BASE_URL 應為 https://openrouter.ai/api、ANTHROPIC_AUTH_TOKEN 不是 sk-or- 開頭、ANTHROPIC_MODEL 未設定", outcome.Detail);
        Assert.Equal(StepState.NeedsUserAction, (await new EnvVarStep().ExecuteAsync(new StepContext(new FakeOps()), new Progress<string>(), default)).State);
    }

    [Fact]
    public async Task Connectivity_success_is_cached_for_the_same_key_only()
    {
        _ops.Answers["claude -p 請用繁體中文回覆一句話證明連線成功"] = FakeOps.Ok("連線成功！\n");
        var step = new ConnectivityStep();

        var run = await step.ExecuteAsync(new StepContext(_ops) { OpenRouterKey = Key }, new Progress<string>(), default);

        Assert.Equal((StepState.Ok, "連線成功！"), (run.State, run.Detail));
        Assert.Equal(StepState.Ok, (await step.DetectAsync(new StepContext(_ops) { OpenRouterKey = " " + Key }, default)).State);
        Assert.Equal(StepState.NeedsUserAction, (await step.DetectAsync(new StepContext(_ops) { OpenRouterKey = Key + "x" }, default)).State);
        Assert.DoesNotContain(Key, File.ReadAllText(_ops.HomePath(".pelnolin", "connectivity_test.json")));

        _ops.Answers["claude -p 請用繁體中文回覆一句話證明連線成功"] = new ProcessResult(1, "", "API Error: 429 rate limit");
        var limited = await step.ExecuteAsync(new StepContext(_ops) { OpenRouterKey = Key }, new Progress<string>(), default);
        Assert.Equal((StepState.Failed, "429"), (limited.State, limited.ErrorCode));
    }

    [Fact]
    public async Task Git_detect_walks_install_identity_key_and_github_in_order()
    {
        var step = new GitStep();
        Assert.Equal("command-not-found", (await step.DetectAsync(Context(), default)).ErrorCode);

        _ops.Answers["git --version"] = FakeOps.Ok("git version 2.39.5");
        Assert.Contains("user.name", (await step.DetectAsync(Context(), default)).Detail);

        _ops.Answers["git config --global user.name"] = FakeOps.Ok("王小明\n");
        _ops.Answers["git config --global user.email"] = FakeOps.Ok("xm@example.com\n");
        Assert.Equal("尚未產生 SSH 金鑰。", (await step.DetectAsync(Context(), default)).Detail);

        Directory.CreateDirectory(_ops.HomePath(".ssh"));
        File.WriteAllText(GitStep.PublicKeyPath(_ops), "ssh-ed25519 AAAA");
        const string ssh = "ssh -o StrictHostKeyChecking=accept-new -T git@github.com";
        _ops.Answers[ssh] = FakeOps.Fail("git@github.com: Permission denied (publickey).");
        Assert.Equal((StepState.NeedsUserAction, "publickey-denied"), Outcome(await step.DetectAsync(Context(), default)));

        _ops.Answers[ssh] = new ProcessResult(1, "", "Hi camper-2027! You've successfully authenticated, but GitHub does not provide shell access.");
        var context = Context();
        Assert.Equal(StepState.Ok, (await step.DetectAsync(context, default)).State);
        Assert.Equal("camper-2027", context.GitHubUsername);
    }

    private static (StepState, string?) Outcome(StepOutcome outcome) => (outcome.State, outcome.ErrorCode);

    [Fact]
    public async Task GitHub_account_marked_complete_is_remembered()
    {
        Assert.Equal(StepState.NeedsUserAction, (await new GitHubAccountStep().DetectAsync(Context(), default)).State);

        await GitHubAccountStep.MarkCompletedAsync(Context(), "octocat");
        var later = Context();

        Assert.Equal(StepState.Ok, (await new GitHubAccountStep().DetectAsync(later, default)).State);
        Assert.Equal("octocat", later.GitHubUsername);
    }

    [Fact]
    public async Task OpenRouter_key_is_checked_for_its_prefix_then_validated()
    {
        var refused = new OpenRouterKeyStep(new OpenRouterApi(new FakeHttp(HttpStatusCode.Unauthorized).Client()));
        Assert.Equal(StepState.NeedsUserAction, (await refused.DetectAsync(Context(), default)).State);
        Assert.Equal((StepState.Failed, "bad-prefix"), Outcome(await refused.DetectAsync(new StepContext(_ops) { OpenRouterKey = "sk-ant-1" }, default)));
        Assert.Equal((StepState.Failed, "401"), Outcome(await refused.DetectAsync(new StepContext(_ops) { OpenRouterKey = Key }, default)));

        _ops.UserVariables[AnthropicEnvironment.AuthToken] = Key;
        var valid = await new OpenRouterKeyStep(new OpenRouterApi(new FakeHttp(HttpStatusCode.OK).Client())).DetectAsync(Context(), default);
        Assert.Equal(StepState.Ok, valid.State);
        Assert.DoesNotContain(Key, valid.Detail);
        Assert.Equal("sk-or-****cdef", AnthropicEnvironment.MaskKey(Key));
        Assert.Equal("sk-or-****", AnthropicEnvironment.MaskKey("sk-or-1"));
    }

    [Fact]
    public async Task Claude_code_is_installed_by_the_official_installer_and_put_on_the_path()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        _ops.Answers["curl -fsSL https://claude.ai/install.sh | bash"] = FakeOps.Ok("Claude Code successfully installed!");
        _ops.Answers["claude --version"] = FakeOps.Ok("2.1.159 (Claude Code)");
        try
        {
            var outcome = await new ClaudeCodeStep().ExecuteAsync(Context(), new Progress<string>(), default);

            Assert.Equal((StepState.Ok, "2.1.159"), (outcome.State, outcome.Version));
            Assert.EndsWith(":" + _ops.HomePath(".local", "bin"), Environment.GetEnvironmentVariable("PATH"));
            Assert.False(PathRepair.EnsureOnProcessPath(Context(), _ops.HomePath(".local", "bin") + "/"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task VsCode_counts_as_installed_when_its_app_folder_exists()
    {
        var step = new VsCodeStep();
        Assert.Equal((StepState.Missing, "command-not-found"), Outcome(await step.DetectAsync(Context(), default)));

        Directory.CreateDirectory(_ops.HomePath("Applications", "Visual Studio Code.app"));
        Assert.Equal(StepState.Ok, (await step.DetectAsync(Context(), default)).State);
    }
}
