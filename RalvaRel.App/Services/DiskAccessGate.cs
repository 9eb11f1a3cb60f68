/*
 * Tracks whether disk access is allowed for the current account, probing at most every 30 seconds
 * unless forced and raising Changed only when the flag flips. A revision counter, bumped on each
 * invalidation or account switch, makes results of older probes be ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Services;

/// <summary>Общий владелец статуса «доступ разрешён» на всю сессию.</summary>
public sealed class DiskAccessGate
{
    private readonly Func<CancellationToken, Task<DiskAccess>> _probe;
    private string? _accountId;
    private int _revision;
    /// <summary>
    /// Blocks overlapping probes: a call made while one runs simply returns.
    /// </summary>
    private bool _checking;
    private DateTimeOffset _nextCheck;

    public bool HasAccess { get; private set; }
    public event EventHandler<bool>? Changed;

    public DiskAccessGate(Func<CancellationToken, Task<DiskAccess>> probe)
    {
        _probe = probe;
    }

    public void Invalidate()
    {
        _revision++;
        _nextCheck = default;
        Publish(false);
    }

    public async Task RefreshAsync(string? accountId, CancellationToken token, bool force = false)
    {
        if (_accountId != accountId)
        {
            _accountId = accountId;
            Invalidate();
        }
        if (accountId is null || token.IsCancellationRequested
            || _checking || (!force && DateTimeOffset.UtcNow < _nextCheck))
            return;
        _checking = true;
        var revision = _revision;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Проверка не должна зависнуть дольше 10 секунд.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // WaitAsync ends the wait at the 10-second limit even if the probe ignores the token.
            var access = await _probe(timeout.Token).WaitAsync(timeout.Token);
            if (revision == _revision && !token.IsCancellationRequested)
                Publish(!timeout.IsCancellationRequested && access.Allowed && access.Root == DiskPath.Root);
        }
        catch { if (revision == _revision) Publish(false); }
        finally { _checking = false; if (revision == _revision) _nextCheck = DateTimeOffset.UtcNow.AddSeconds(30); }
        // A probe overtaken by an invalidation is rerun at once for the latest account.
        if (revision != _revision && _accountId is not null && !token.IsCancellationRequested)
            await RefreshAsync(_accountId, token, true);
    }

    private void Publish(bool allowed)
    {
        if (HasAccess == allowed)
            return;
        HasAccess = allowed;
        Changed?.Invoke(this, allowed);
    }
}
