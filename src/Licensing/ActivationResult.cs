/*
 * Holds an activation outcome: a license envelope, an error kind with code and message, and an
 * optional retry delay; Ok means Error is None.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;

namespace Zahvat.Licensing;

internal sealed class ActivationResult
{
    public LicenseEnvelope License { get; init; }
    public ActivationError Error { get; init; }
    public string Code { get; init; }
    public string Message { get; init; }
    public TimeSpan? RetryAfter { get; init; }
    public bool Ok => Error == ActivationError.None;
}
