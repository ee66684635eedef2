/// <summary>
/// Settings of the section "SemillaApi": identity of the API, where it listens, the Semilla's
/// runtime folder, the shared-disk folder and the terminal program the bridge drives.
/// </summary>
internal sealed class SemillaApiOptions
{
    public string ApplicationId { get; set; } = string.Empty;
    public string ApplicationName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string RuntimeRoot { get; set; } = string.Empty;

    /// <summary>
    /// Shared-disk folder that the file and editor routes work in.
    /// </summary>
    public string WorkspaceRoot { get; set; } = string.Empty;

    public SemillaTerminalBridgeOptions TerminalBridge { get; set; } = new();
}

/// <summary>
/// How the terminal bridge starts the Semilla's console program.
/// </summary>
internal sealed class SemillaTerminalBridgeOptions
{
    public bool Enabled { get; set; }
    public string Command { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public int ExecutionTimeoutSeconds { get; set; } = 60;
}
