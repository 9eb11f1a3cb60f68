using NAudio.CoreAudioApi;

namespace RalvaRel.App.Services;

/// <summary>
/// A sound device as OBS's WASAPI sources take it: "default" or the endpoint id
/// ({0.0.1.00000000}.{guid}).
/// </summary>
public sealed record AudioEndpoint(string Id, string Name)
{
    public override string ToString() => Name;
}

public static class AudioEndpointService
{
    /// <summary>
    /// Active microphones and other inputs, after the "default" entry that follows Windows' choice.
    /// </summary>
    public static IReadOnlyList<AudioEndpoint> ListCaptureDevices() => List(DataFlow.Capture);

    /// <summary>
    /// Active speakers and other outputs, after the "default" entry that follows Windows' choice.
    /// </summary>
    public static IReadOnlyList<AudioEndpoint> ListRenderDevices() => List(DataFlow.Render);

    private static List<AudioEndpoint> List(DataFlow flow)
    {
        var endpoints = new List<AudioEndpoint> { new("default", "По умолчанию Windows") };
        using var enumerator = new MMDeviceEnumerator();
        using var devices = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
        foreach (var device in devices)
        {
            using (device)
                endpoints.Add(new AudioEndpoint(device.ID, device.FriendlyName));
        }
        return endpoints;
    }
}
