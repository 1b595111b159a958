using MiroRio.Core.Platform;
using MiroRio.Core.Setup;
using MiroRio.Core.Setup.Steps;

namespace MiroRio.Tests;

/// <summary>The real <see cref="PlatformOps"/> on a temporary home folder.</summary>
public sealed class PlatformTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("mirorio-home-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task EnvVarStep_execute_then_detect_is_ok_and_a_rerun_keeps_one_block()
    {
        var context = new StepContext(new PlatformOps(_home)) { OpenRouterKey = "sk-or-v1-abcdef123456" };
        File.WriteAllText(Path.Combine(_home, ".zshrc"), "alias ll='ls -l'\n");
        var step = new EnvVarStep();

        Assert.Equal(StepState.Missing, (await step.DetectAsync(context, default)).State);
        await step.ExecuteAsync(context, new Progress<string>(), default);
        var rerun = await step.ExecuteAsync(context, new Progress<string>(), default);

        Assert.Equal(StepState.Ok, rerun.State);
        Assert.Equal(StepState.Ok, (await step.DetectAsync(context, default)).State);
        var zshrc = File.ReadAllText(Path.Combine(_home, ".zshrc"));
        Assert.StartsWith("alias ll='ls -l'", zshrc);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(zshrc, "ANTHROPIC_AUTH_TOKEN"));
    }

    [Fact]
    public async Task A_missing_executable_is_NotFound_and_classified_command_not_found()
    {
        var result = await new PlatformOps(_home).RunAsync("mirorio-no-such-tool", ["--version"]);

        Assert.True(result.NotFound);
        Assert.False(result.Success);
        Assert.Equal(ToolOutput.CommandNotFound, ToolOutput.Classify(result));
    }

    [Fact]
    public async Task Output_lines_reach_the_progress_and_arguments_pass_unquoted()
    {
        var lines = new List<string>();
        var result = await new PlatformOps(_home).RunAsync("/bin/sh", ["-c", "printf '%s|\\n' \"$1\" \"$2\"; echo oops >&2", "sh", "", "a b"],
            log: new SynchronousProgress(lines));

        Assert.True(result.Success);
        Assert.Equal("|\na b|\n", result.StandardOutput);
        Assert.Equal(["|", "a b|", "oops"], lines.Order());
    }

    [Fact]
    public async Task Which_finds_an_executable_on_the_path()
    {
        var tool = Path.Combine(_home, "mirorio-which-probe");
        File.WriteAllText(tool, "#!/bin/sh\n");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", _home + Path.PathSeparator + path);
        try
        {
            Assert.Equal(tool, await new PlatformOps(_home).WhichAsync("mirorio-which-probe"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private sealed class SynchronousProgress(List<string> lines) : IProgress<string>
    {
        public void Report(string value)
        {
            lock (lines) lines.Add(value);
        }
    }
}
