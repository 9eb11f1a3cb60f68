/*
 * Declares a device-authorization record and two exceptions: one for when authentication is
 * required, one that carries an HTTP status code with its message.
 */
using System;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalvaRel.App.Services;

/// <summary>
/// PollInterval is in seconds.
/// </summary>
public sealed record DeviceAuthorization(
    string RequestId,
    string DeviceSecret,
    string UserCode,
    string VerificationUrl,
    DateTimeOffset ExpiresAt,
    int PollInterval,
    string InstallationId);

public sealed class AuthenticationRequiredException : Exception
{
    public AuthenticationRequiredException(string message) : base(message) { }
}

public sealed class RalvaRelApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    /// <summary>
    /// Copies the primary-constructor parameter into a get-only property, so the status code is
    /// fixed at construction.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = statusCode;
}
