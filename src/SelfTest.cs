/*
 * Runs a fixed set of live shell commands through Executor.Run, checks each result against
 * expected output, exit code or outcome, and returns 0 only if every check passed, otherwise 1.
 * Each check goes through a local helper that records its verdict in the shared checks list and ok
 * flag. A separate check then expects cancellation to throw. If SUPPORT_RUNNER_TEST_REPORT is set,
 * the collected results are written to that path as indented JSON.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SupportRunner;

internal static class SelfTest
{
    public static async Task<int> Run()
    {
        var checks = new List<object>();
        var ok = true;

        // Any exception from Executor.Run or from the validator counts as a failure, so one broken
        // check does not stop the remaining ones.
        async Task Expect(string name, string shell, string script, int timeout, Func<RunResult, bool> validate)
        {
            try
            {
                var result = await Executor.Run(new RemoteCommand(name, shell, script, timeout, "local"), CancellationToken.None);
                var passed = validate(result);
                // Using &= means that once a check fails, ok stays false even when later checks
                // pass.
                ok &= passed;
                checks.Add(new { name, passed, result });
            }
            catch (Exception exception)
            {
                ok = false;
                checks.Add(new { name, passed = false, error = exception.ToString() });
            }
        }

        await Expect("powershell-output", "powershell", "[Console]::WriteLine('PS-OK'); [Console]::Error.WriteLine('PS-ERR'); exit 7", 20,
            r => r.Stdout.Contains("PS-OK") && r.Stderr.Contains("PS-ERR") && r.ExitCode == 7);
        await Expect("powershell-multiline", "powershell", "$n = 3\nif ($n -eq 3) {\n Write-Output 'MULTILINE-OK'\n}", 20,
            r => r.Stdout.Contains("MULTILINE-OK") && r.ExitCode == 0);
        await Expect("cmd-output", "cmd", "echo CMD-OK\necho CMD-ERR 1>&2\nexit /b 9", 20,
            r => r.Stdout.Contains("CMD-OK") && r.Stderr.Contains("CMD-ERR") && r.ExitCode == 9);
        await Expect("powershell-error", "powershell", "Get-Item 'Z:\\nonexistent-test-path-928375'", 20,
            r => r.ExitCode != 0 && r.Stderr.Length > 0);
        // The 2-second timeout is far shorter than the 30-second sleep, so the 10,000 ms bound
        // shows the run was cut short instead of waiting for the sleep to finish.
        await Expect("timeout", "powershell", "Start-Sleep -Seconds 30", 2,
            r => r.Outcome == "timed_out" && r.DurationMs < 10_000);
        // The script writes 100,000 characters, so the check passes only if the output is flagged
        // as truncated and cut to exactly 65,536 characters.
        await Expect("bounded-output", "powershell", "[Console]::Write(('x' * 100000))", 20,
            r => r.Truncated && r.Stdout.Length == 65_536);
        // The script starts a separate powershell process and prints its id. The check passes only
        // if that process has exited after the run, or no longer exists at all.
        await Expect("child-process-cleanup", "powershell", "$child=Start-Process -FilePath powershell.exe -ArgumentList '-NoProfile -NonInteractive -Command Start-Sleep -Seconds 30' -WindowStyle Hidden -PassThru; [Console]::WriteLine($child.Id)", 20, r =>
        {
            // If stdout is not a single integer, the check fails.
            if (!int.TryParse(r.Stdout.Trim(), out var childId)) return false;
            try
            {
                using var process = Process.GetProcessById(childId);
                return process.HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        });

        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The command allows 60 seconds but the token fires after 2, so only cancellation
            // should end this run. A normal return counts as a failure.
            await Executor.Run(new RemoteCommand("cancel", "powershell", "Start-Sleep -Seconds 30", 60, "local"), cancellation.Token);
            ok = false;
            checks.Add(new { name = "cancel", passed = false });
        }
        catch (OperationCanceledException)
        {
            checks.Add(new { name = "cancel", passed = true });
        }
        catch (Exception exception)
        {
            ok = false;
            checks.Add(new { name = "cancel", passed = false, error = exception.ToString() });
        }

        var reportPath = Environment.GetEnvironmentVariable("SUPPORT_RUNNER_TEST_REPORT");
        if (!string.IsNullOrWhiteSpace(reportPath))
        {
            await File.WriteAllTextAsync(reportPath, JsonSerializer.Serialize(new { ok, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }

        return ok ? 0 : 1;
    }
}
