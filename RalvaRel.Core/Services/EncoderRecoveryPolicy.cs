/*
 * Excludes one of three listed encoders after two failures within a minute. Other encoder names
 * are ignored, and an exclusion lasts until Reset.
 */
namespace RalvaRel.Core.Services;

public sealed class EncoderRecoveryPolicy
{
    private readonly Dictionary<string, DateTime> _lastFailures = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _excluded = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> ExcludedEncoders => _excluded;

    public void RecordFailure(string encoder, DateTime utcNow)
    {
        if (encoder is not ("obs_nvenc_h264_tex" or "obs_qsv11_v2" or "h264_texture_amf")) return;
        // The utcNow >= last check means a clock that moved backwards never causes an exclusion.
        if (_lastFailures.TryGetValue(encoder, out var last) && utcNow >= last &&
            utcNow - last <= TimeSpan.FromMinutes(1)) _excluded.Add(encoder);
        _lastFailures[encoder] = utcNow;
    }

    public void Reset()
    {
        _lastFailures.Clear();
        _excluded.Clear();
    }
}
