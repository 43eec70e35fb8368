namespace SupportRunner;

/// <summary>
/// What a run left: "completed" or "timed_out", the exit code and the output kept of each stream.
/// </summary>
internal sealed record RunResult(string Outcome, int ExitCode, string Stdout, string Stderr, bool Truncated, long DurationMs);
