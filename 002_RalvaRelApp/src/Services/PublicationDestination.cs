namespace RalvaRel.App.Services;

/// <summary>
/// Where a finished recording is published.
/// </summary>
public enum PublicationDestination
{
    RalvaRel,
    YouTube
}
