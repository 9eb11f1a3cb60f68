namespace RalvaRel.App.Infrastructure;

/// <summary>
/// Lets a second copy of the program ask the running one to show its window, through a named
/// event in the user's session.
/// </summary>
public sealed class InstanceActivationService : IDisposable
{
    private readonly EventWaitHandle _signal;
    private RegisteredWaitHandle? _listener;

    public InstanceActivationService(string name)
        => _signal = new EventWaitHandle(false, EventResetMode.AutoReset, name);

    public void RequestActivation() => _signal.Set();

    /// <summary>
    /// The callback runs on a thread-pool thread, once per request.
    /// </summary>
    public void StartListening(Action callback)
        => _listener ??= ThreadPool.RegisterWaitForSingleObject(_signal, (_, _) => callback(), null, Timeout.Infinite, executeOnlyOnce: false);

    public void Dispose()
    {
        _listener?.Unregister(null);
        _signal.Dispose();
    }
}
