/*
 * Defines a two-value enum where InGame is 0 and therefore the default.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalvaRel.Core.Models;

namespace RalvaRel.App.Services;

public enum WebsiteReportType
{
    InGame,
    Forum
}
