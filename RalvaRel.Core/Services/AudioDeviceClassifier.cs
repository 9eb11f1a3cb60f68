/*
 * Decides from a device's display name whether an audio input probably captures playback output
 * rather than a microphone.
 */
namespace RalvaRel.Core.Services;

public static class AudioDeviceClassifier
{
    /// <summary>
    /// Matches case-insensitively on any of these substrings, including a Russian-language label,
    /// so a name like "Stereo Mix (Realtek)" returns true.
    /// </summary>
    public static bool IsLikelyLoopback(string name) =>
        name.Contains("stereo mix", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("loopback", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("virtual-audio", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("стерео микшер", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("what u hear", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("wave out mix", StringComparison.OrdinalIgnoreCase);
}
