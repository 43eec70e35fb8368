namespace SupportRunner;

/// <summary>
/// A script to run: its shell ("powershell" or "cmd"), timeout in seconds and where it came from.
/// </summary>
internal sealed record RemoteCommand(string Name, string Shell, string Script, int TimeoutSeconds, string Source);
