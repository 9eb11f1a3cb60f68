/*
 * Immutable view data for one numbered audio track, falling back to a numbered default name while
 * no definition exists and reporting whether any sources are routed.
 */
using System.Collections.Generic;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Views;

internal sealed record AudioRoutingCard(int Number, AudioTrackDefinition? Definition,
    IReadOnlyList<AudioRoutingMember> Sources) {
    public string Label => $"ДОРОЖКА {Number}";
    public string Name => Definition?.Name ?? $"Дорожка {Number}";
    public bool IsCreated => Definition is not null;
    public bool IsEmpty => Sources.Count == 0;
}
