namespace EvdeTix.Desktop.Assistant;

/// <summary>
/// Owns the stdin read used by the hidden Assistant worker. Any line or EOF
/// from the parent station is the cooperative termination path.
/// </summary>
public static class InternalWorkerInputMonitor
{
    public static Task<string?> ReadCommandAsync(TextReader input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // ReadLine blocks, so it runs on the thread pool; it returns null on EOF.
        return Task.Run(input.ReadLine);
    }
}
