/*
 * Shared names for the mod's message types, data keys and disconnect prefixes, plus the mapping
 * between a player ID and that player's farm location name, which TryOwner reverses.
 */
using System;
using System.Globalization;

namespace MultiFarm.Core;

public static class Protocol {
    public const int Version = 1;
    public const string CoreId = "MultiFarm.Core", ServerId = "MultiFarm.Server",
        ClientId = "MultiFarm.Client";
    public const string RequestType = "Request.v1", ReplyType = "Reply.v1";
    public const string SleepNoticeType = "SleepNotice.v1";
    public const string DormantFarmType = "DormantFarm.v1";
    public const string SpectatorType = "Spectator.v1";
    public const string SpectatorKey = "MultiFarm.Core/Spectator";
    public const string SleepDisconnectPrefix = "MultiFarm.SleepBlock.v1/";
    public const string ModDisconnectPrefix = "MultiFarm.ModBlock.v1/";
    public const string Prefix = "MultiFarm_Player_";
    public const string OwnerKey = "MultiFarm.Core/Owner";
    public const string SchemaKey = "MultiFarm.Core/Schema";
    public const string LabelKey = "MultiFarm.Core/Label";
    public static string FarmName(long id) => Prefix +
        id.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The round-trip check rejects non-canonical names. "MultiFarm_Player_007" parses to 7, but
    /// FarmName(7) is "MultiFarm_Player_7", so the method returns false even though id now holds 7.
    /// </summary>
    public static bool TryOwner(string name, out long id) {
        id = 0;
        return name != null && name.StartsWith(Prefix, StringComparison.Ordinal) &&
            long.TryParse(name.Substring(Prefix.Length), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out id) &&
            FarmName(id) == name;
    }
}
