/*
 * Builds a reference code from the UTC time plus a hash of the source, the exception type, the
 * message and the stack trace.
 */
using System.Security.Cryptography;
using System.Text;

namespace RuneGains.App.Services;

public static class ErrorReferenceCode
{
    public static string Create(
        DateTimeOffset occurredAtUtc,
        string source,
        Exception exception)
    {
        string[] parts =
        [
            source,
            exception.GetType().FullName!,
            exception.Message,
            exception.StackTrace ?? string.Empty
        ];

        var payload = string.Join("|", parts);
        // Keeps only the first six uppercase hex characters of the SHA-256 digest, so the same
        // failure text always yields the same suffix and different failures can collide.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)))[..6];
        return
            $"RG-{occurredAtUtc.UtcDateTime:yyyyMMdd-HHmmss}-{digest}";
    }
}
