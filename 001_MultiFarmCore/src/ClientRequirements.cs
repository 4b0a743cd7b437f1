/*
 * Compares installed mod ids case-insensitively against two fixed required ids and returns the
 * absent ones in that fixed order.
 */
namespace MultiFarm.Core;

/// <summary>Lists the required mods that are missing from the installed set.</summary>
public static class ClientRequirements {
    public static string[] Missing(IEnumerable<string> installedIds) {
        var ids = installedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new[] { Protocol.CoreId, Protocol.ClientId }.Where(id => !ids.Contains(id)).ToArray();
    }
}
