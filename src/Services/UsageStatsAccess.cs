/*
 * Decides whether a caller may read usage statistics. When a key is configured, only a
 * byte-for-byte match of the supplied key passes. Otherwise only loopback connections pass.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SpeakerBoxDesigner.Services;

public static class UsageStatsAccess
{
    public const string ConfigurationKey = "UsageStatsKey";

    public static bool IsAllowed(string? configuredKey, IPAddress? remoteAddress, string? suppliedKey)
    {
        if (!string.IsNullOrWhiteSpace(configuredKey))
        {
            if (suppliedKey is null) return false;

            byte[] configured = Encoding.UTF8.GetBytes(configuredKey);
            byte[] supplied = Encoding.UTF8.GetBytes(suppliedKey);
            // The comparison takes the same time whatever the contents are, and it returns false
            // when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(configured, supplied);
        }

        if (remoteAddress is null) return false;
        if (remoteAddress.IsIPv4MappedToIPv6)
            remoteAddress = remoteAddress.MapToIPv4();

        return IPAddress.IsLoopback(remoteAddress);
    }
}
