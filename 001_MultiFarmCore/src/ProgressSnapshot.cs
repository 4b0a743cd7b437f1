/*
 * Holds one player's private progress: bundle checkboxes, reward flags, museum donations, area
 * flags, counters and items awaiting recovery. It moves this data to and from JSON. Serialize and
 * Parse both run Validate, which binds the snapshot to one owner ID and bounds sizes, ranges and
 * uniqueness, so malformed data raises InvalidDataException. CopyFor carries progress over to
 * another owner, while FreshFor keeps only the bundle shapes, all unchecked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MultiFarm.Core;

public sealed class ProgressSnapshot
{
    public const string DataKey = "MultiFarm.Core/PersonalProgressV1";
    public const string PolicyKey = "MultiFarm.Core/PersonalProgress";
    /// <summary>
    /// The limit is 131072 and is compared with string length, so it counts UTF-16 characters, not
    /// bytes.
    /// </summary>
    public const int MaximumJsonLength = 128 * 1024;

    public int Version { get; set; } = 1;
    public string OwnerUid { get; set; } = "";
    public Dictionary<int, bool[]> Bundles { get; set; } = new();
    public Dictionary<int, bool> Rewards { get; set; } = new();
    public List<MuseumDonation> Museum { get; set; } = new();
    public bool[] Areas { get; set; } = new bool[6];
    public int Stars { get; set; }
    public int LostBooks { get; set; }
    /// <summary>
    /// The default of -1 is also the lowest value Validate accepts; the upper bound is int.MaxValue
    /// even though the type is long.
    /// </summary>
    public long TheaterBuildDate { get; set; } = -1;
    public List<RecoveryItem> PendingItems { get; set; } = new();
    public List<RecoveryItem> UnclaimedItems { get; set; } = new();

    public sealed record MuseumTile(int X, int Y);
    public sealed record RecoveryItem(string Xml, bool MuseumPiece,
        MuseumTile? OriginalTile = null);
    public sealed record MuseumDonation(int X, int Y, string ItemId);

    public void Validate(long owner)
    {
        // The owner string is compared exactly in invariant form, so for owner 42 an OwnerUid of
        // "042" or " 42" is rejected.
        if (Version != 1
            || OwnerUid != owner.ToString(CultureInfo.InvariantCulture))
            throw new InvalidDataException(
                "Personal progress version or owner UID is invalid.");
        if (Bundles == null || Rewards == null || Museum == null
            || Areas == null || Areas.Length != 6
            || Stars is < 0 or > 6 || LostBooks is < 0 or > 21
            || TheaterBuildDate is < -1 or > int.MaxValue
            || Bundles.Count > 128 || Rewards.Count > 128
            || Museum.Count > 1024)
            throw new InvalidDataException(
                "Personal progress collections are invalid.");
        // At most 64 pending and unclaimed items in total. An OriginalTile is allowed only on a
        // museum piece, and both of its coordinates must lie between 0 and 100.
        if (PendingItems == null || UnclaimedItems == null
            || PendingItems.Count + UnclaimedItems.Count > 64
            || PendingItems.Concat(UnclaimedItems).Any(item => item == null
                || string.IsNullOrEmpty(item.Xml)
                || item.Xml.Length > 32 * 1024
                || (item.OriginalTile is { } tile && (!item.MuseumPiece
                    || tile.X is < 0 or > 100 || tile.Y is < 0 or > 100))))
            throw new InvalidDataException(
                "Personal donation recovery data is invalid.");
        // Each reward must name an existing bundle, and each bundle array must hold 1 to 64 flags.
        if (Bundles.Any(pair => pair.Key is < 0 or > 10000
                                || pair.Value == null
                                || pair.Value.Length is < 1 or > 64)
            || Rewards.Keys.Any(key => !Bundles.ContainsKey(key)))
            throw new InvalidDataException(
                "Personal bundle progress has an invalid shape.");
        // A tile holds one donation and an item ID appears once, compared case-sensitively. A
        // second entry at (3, 4), or a repeated ID, throws.
        var occupied = new HashSet<(int X, int Y)>();
        var pieces = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in Museum) {
            if (item == null || item.X is < 0 or > 100
                || item.Y is < 0 or > 100
                || string.IsNullOrWhiteSpace(item.ItemId)
                || item.ItemId.Length > 256
                || !occupied.Add((item.X, item.Y))
                || !pieces.Add(item.ItemId))
                throw new InvalidDataException(
                    "Personal museum donations are invalid or duplicated.");
        }
    }

    public string Serialize(long owner)
    {
        // Validation comes first so an invalid snapshot is never written; the size can only be
        // checked once the JSON exists.
        Validate(owner);
        string json = JsonSerializer.Serialize(this);
        if (json.Length > MaximumJsonLength)
            throw new InvalidDataException(
                "Personal progress exceeds the size limit.");
        return json;
    }

    public static ProgressSnapshot Parse(string json, long owner)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidDataException("Personal progress is empty.");
        if (json.Length > MaximumJsonLength)
            throw new InvalidDataException(
                "Personal progress exceeds the size limit.");
        // Only JsonException is wrapped, so callers see InvalidDataException for damaged JSON
        // while Validate's own exceptions pass through unchanged. The JSON literal null
        // deserializes to null and is treated as empty.
        try {
            var value = JsonSerializer.Deserialize<ProgressSnapshot>(json)
                ?? throw new InvalidDataException(
                    "Personal progress is empty.");
            value.Validate(owner);
            return value;
        } catch (JsonException exception) {
            throw new InvalidDataException(
                "Personal progress JSON is damaged.", exception);
        }
    }

    /// <summary>
    /// No validation happens here. Bundle arrays and Areas are cloned, and the other collections
    /// get new containers that hold the same records. Those records have init-only positional
    /// properties, so sharing them does not link the two snapshots' contents.
    /// </summary>
    public ProgressSnapshot CopyFor(long owner) {
        return new() {
            OwnerUid = owner.ToString(CultureInfo.InvariantCulture),
            Bundles = Bundles.ToDictionary(pair => pair.Key,
                pair => (bool[])pair.Value.Clone()),
            Rewards = new(Rewards),
            Museum = new(Museum),
            Areas = (bool[])Areas.Clone(), Stars = Stars,
            LostBooks = LostBooks, TheaterBuildDate = TheaterBuildDate,
            PendingItems = new(PendingItems), UnclaimedItems = new(
                UnclaimedItems)
        };
    }

    /// <summary>
    /// Bundle 5 holding [true, false, true] becomes [false, false, false], and every bundle gets a
    /// false reward. All other fields keep their defaults: no museum items, six false areas, zero
    /// counters and TheaterBuildDate -1.
    /// </summary>
    public ProgressSnapshot FreshFor(long owner) {
        return new() {
            OwnerUid = owner.ToString(CultureInfo.InvariantCulture),
            Bundles = Bundles.ToDictionary(
                pair => pair.Key, pair => new bool[pair.Value.Length]),
            Rewards = Bundles.Keys.ToDictionary(key => key, key => false)
        };
    }
}
