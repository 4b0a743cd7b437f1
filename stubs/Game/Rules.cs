/*
 * Stand-in of the game's shared helpers and rule engines, for building and running the mods
 * outside the game: mail and event checks, dialogue text substitution, game state and item
 * queries, trigger actions, and the map's tile coordinate types. Each does its plain work.
 */
using StardewValley.Locations;

namespace StardewValley
{
    public static class Utility
    {
        public static int TotalDays => (Game1.year - 1) * 112 + (int)Game1.season * 28 + Game1.dayOfMonth;

        /// <summary>Drops surrounding blanks and line breaks from a typed name.</summary>
        public static string FilterUserName(string name) => name?.Replace("\n", "").Replace("\r", "").Trim() ?? "";

        public static bool HasAnyPlayerSeenEvent(string eventId) => Game1.getAllFarmers().Any(farmer => farmer.eventsSeen.Contains(eventId));

        /// <summary>
        /// This stub returns the coordinate unchanged, unlike the game, which converts it by the
        /// current UI scale.
        /// </summary>
        public static float ModifyCoordinateFromUIScale(float coordinate) => coordinate;

        public static bool doesAnyFarmerHaveOrWillReceiveMail(string id) => Game1.getAllFarmers().Any(farmer => farmer.hasOrWillReceiveMail(id));

        public static bool doesMasterPlayerHaveMailReceivedButNotMailForTomorrow(string mailID)
        {
            Farmer master = Game1.MasterPlayer;
            return (master.mailReceived.Contains(mailID) || master.mailReceived.Contains(mailID + "%&NL&%")) &&
                !master.mailForTomorrow.Contains(mailID) && !master.mailForTomorrow.Contains(mailID + "%&NL&%");
        }

        public static FarmHouse? getHomeOfFarmer(Farmer who) => Game1.getLocationFromName(who.homeLocation.Value!) as FarmHouse;
    }

    public sealed class Dialogue(NPC? speaker, string translationKey, string text)
    {
        public readonly NPC? speaker = speaker;
        public readonly string TranslationKey = translationKey, dialogueText = text;

        /// <summary>Fills the player's name, farm name and favourite thing into the text.</summary>
        public static string ReplacePlayerEnteredStrings(string str)
        {
            if (string.IsNullOrEmpty(str)) return str;
            return str.Replace("@", Game1.player.Name).Replace("%farm", Game1.player.farmName.Value)
                .Replace("%favorite", Game1.player.favoriteThing.Value);
        }

        public static Dialogue FromTranslation(NPC? speaker, string translationKey, params object[] substitutions) =>
            new(speaker, translationKey, ReplacePlayerEnteredStrings(string.Format(Game1.content.LoadString(translationKey), substitutions)));
    }

    public sealed class GameStateQueryContext(GameLocation? location, Farmer? player)
    {
        public GameLocation? Location => location;
        public Farmer? Player => player;
    }

    public static class GameStateQuery
    {
        /// <summary>Checks "QUERY args" conditions joined by commas; only the resolvers below are known.</summary>
        public static bool CheckConditions(string queryString, GameLocation? location = null, Farmer? player = null)
        {
            var context = new GameStateQueryContext(location, player ?? Game1.player);
            return queryString.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).All(query =>
            {
                string[] parts = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only PLAYER_HAS_MAIL resolves here, and a negated query such as
                // "!PLAYER_HAS_MAIL" throws like any other unknown name, unlike the game, which
                // knows many queries and reads a leading ! as negation.
                return parts[0] switch
                {
                    "PLAYER_HAS_MAIL" => DefaultResolvers.PLAYER_HAS_MAIL(parts, context),
                    _ => throw new InvalidOperationException("Unknown game state query: " + parts[0])
                };
            });
        }

        public static IEnumerable<Farmer> Players(string selector, GameStateQueryContext context) => selector switch
        {
            "Host" => [Game1.MasterPlayer],
            "Current" => [context.Player ?? Game1.player],
            _ => Game1.getAllFarmers()
        };

        public static class DefaultResolvers
        {
            public static bool PLAYER_HAS_MAIL(string[] query, GameStateQueryContext context)
            {
                string id = query[2];
                string type = query.Length > 3 ? query[3].ToLowerInvariant() : "any";
                Func<Farmer, bool> has = type switch
                {
                    "received" => farmer => farmer.mailReceived.Contains(id),
                    "mailbox" => farmer => farmer.mailbox.Contains(id),
                    "tomorrow" => farmer => farmer.mailForTomorrow.Contains(id),
                    _ => farmer => farmer.hasOrWillReceiveMail(id)
                };
                return query[1] == "All" ? Players(query[1], context).All(has) : Players(query[1], context).Any(has);
            }
        }
    }
}

namespace StardewValley.Internal
{
    public sealed class ItemQueryContext(GameLocation? location, Farmer player, Random random)
    {
        public GameLocation? Location => location;
        public Farmer Player => player;
        public Random Random => random;
    }

    public sealed record ItemQueryResult(Item Item);

    public static class ItemQueryResolver
    {
        public static class DefaultResolvers
        {
            /// <summary>A lost book while any of the 21 remain to be found, otherwise the item in the arguments.</summary>
            public static IEnumerable<ItemQueryResult> LOST_BOOK_OR_ITEM(string key, string arguments, ItemQueryContext context,
                bool avoidRepeat, HashSet<string> avoidItemIds, Action<string, string> logError)
            {
                if (Game1.netWorldState.Value.LostBooksFound < 21) return [new ItemQueryResult(ItemRegistry.Create("(O)102"))];
                return string.IsNullOrWhiteSpace(arguments) ? [] : [new ItemQueryResult(ItemRegistry.Create(arguments))];
            }
        }
    }
}

namespace StardewValley.Triggers
{
    public static class TriggerActionManager
    {
        /// <summary>Runs "MarkEventSeen|AddMail &lt;Host|Current|All&gt; &lt;id&gt;".</summary>
        public static bool TryRunAction(string action, out string? error, out Exception? exception)
        {
            exception = null;
            string[] parts = action.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || parts[0] is not ("MarkEventSeen" or "AddMail"))
            {
                error = "unknown action '" + action + "'";
                return false;
            }
            foreach (Farmer farmer in GameStateQuery.Players(parts[1], new(null, Game1.player)))
                (parts[0] == "MarkEventSeen" ? farmer.eventsSeen : farmer.mailReceived).Add(parts[2]);
            error = null;
            return true;
        }
    }
}

namespace StardewValley.Extensions
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string? value, string? other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
}

namespace xTile.Dimensions
{
    public record struct Location(int X, int Y);
    public record struct Rectangle(int X, int Y, int Width, int Height);
}
