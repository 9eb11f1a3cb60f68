/*
 * Tracks one capture-recovery episode from the failure onward, keeping the graph generation, video
 * packet count and buffered duration captured at construction. Callers count attempts, update the
 * packet baseline after each reconnect, and poll HasResumed; Describe then renders the outcome as
 * one invariant-culture log line.
 */
using System.Diagnostics;
using System.Globalization;

namespace RalvaRel.App.Services;

internal sealed class CaptureRecoveryIncident
{
    private readonly TimeSpan _bufferedBefore;
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private readonly int _originalGraph;
    private int _confirmationGraph;
    private long _confirmationVideoPackets;

    public CaptureRecoveryIncident(
        Exception cause,
        int graphGeneration,
        long videoPackets,
        TimeSpan bufferedDuration)
    {
        _bufferedBefore = bufferedDuration;
        _originalGraph = graphGeneration;
        _confirmationGraph = graphGeneration;
        _confirmationVideoPackets = videoPackets;
        Cause = cause;
        OccurredAt = DateTimeOffset.UtcNow;
    }

    public Exception Cause { get; }
    public DateTimeOffset OccurredAt { get; }
    public int Attempts { get; private set; }

    public void StartAttempt() => Attempts++;

    public void ObserveReconnect(int graphBeforeReconnect, int currentGraph, long currentVideoPackets)
    {
        _confirmationGraph = currentGraph;
        // A changed graph restarts its packet counter, so the baseline drops to zero; an unchanged
        // graph keeps the current count, e.g. 500.
        _confirmationVideoPackets = graphBeforeReconnect == currentGraph ? currentVideoPackets : 0;
    }

    public bool HasResumed(bool recording, bool sourceReady, int currentGraph, long currentVideoPackets)
    {
        // Resumption needs packets beyond the baseline, e.g. more than 500 on the same graph; an
        // unrecorded graph counts from zero.
        return recording && sourceReady &&
               currentVideoPackets > (_confirmationGraph == currentGraph
                   ? _confirmationVideoPackets
                   : 0);
    }

    /// <summary>
    /// Any graph generation change since the failure means the buffer was rebuilt.
    /// </summary>
    public bool BufferWasReset(int currentGraph) => _originalGraph != currentGraph;

    public string Describe(bool resumed, int currentGraph, TimeSpan currentBufferedDuration)
    {
        // A reset outranks resumption; an unresumed, unchanged graph is "unconfirmed".
        var bufferOutcome = BufferWasReset(currentGraph)
            ? "reset"
            : resumed ? "retained" : "unconfirmed";
        var elapsed = Stopwatch.GetElapsedTime(_startedAt);
        return string.Create(CultureInfo.InvariantCulture, $"""
            Recovery: {(resumed ? "resumed" : "interrupted")}, elapsed_ms={elapsed.TotalMilliseconds:0}, attempts={Attempts}, buffer={bufferOutcome}, buffered_before_ms={_bufferedBefore.TotalMilliseconds:0}, buffered_after_ms={currentBufferedDuration.TotalMilliseconds:0}
            """);
    }
}
