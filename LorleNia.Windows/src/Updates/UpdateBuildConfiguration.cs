using System.Reflection;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

/// <summary>
/// The public Ed25519 key is read from a <c>RiftUpdatePublicKey</c> assembly
/// metadata attribute on this executable; a malformed value yields no key.
/// </summary>
public static class UpdateBuildConfiguration
{
    public const string MetadataKey = "RiftUpdatePublicKey";

    internal static string? Read(Assembly assembly)
    {
        foreach (var attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // Only the first attribute with this exact, case-sensitive key is used; a malformed
            // value returns null without trying any later attribute.
            if (!string.Equals(attribute.Key, MetadataKey, StringComparison.Ordinal)) continue;
            var value = attribute.Value?.Trim();
            return UpdateFeedPolicy.IsWellFormedPublicKey(value) ? value : null;
        }
        return null;
    }

    /// <summary>
    /// Read once, when the type is first used.
    /// </summary>
    public static string? PublicKey { get; } = Read(typeof(UpdateBuildConfiguration).Assembly);
}
