/*
 * Bundles one request's status, body, version tag and failure note into an immutable value.
 */
namespace NasSync.Core.Protect;

public sealed record FetchResult(int Status, string? Text, string? Etag, string? Problem);
