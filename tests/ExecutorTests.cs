using System.Text.Json;
using Xunit;

namespace SupportRunner.Tests;

/// <summary>
/// Runs the self-test as the program does, and checks that Executor refuses an unknown shell.
/// </summary>
public class ExecutorTests
{
    [Fact]
    public async Task SelfTestPassesEveryCheck()
    {
        var report = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("SUPPORT_RUNNER_TEST_REPORT", report);
        Assert.Equal(0, await SelfTest.Run());
        var checks = JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("checks").EnumerateArray();
        Assert.Equal(8, checks.Count(check => check.GetProperty("passed").GetBoolean()));
    }

    [Fact]
    public Task UnknownShellIsRefused() =>
        Assert.ThrowsAsync<ArgumentException>(() => Executor.Run(new RemoteCommand("bash", "bash", "echo", 5, "local"), CancellationToken.None));
}
