/*
 * Stand-in of the game's network side, for building and running the mods outside the game: the
 * synced world state, the multiplayer manager, the network client with its raw messages, and the
 * player-action requests. Messages between instances are plain objects handed over by the host.
 */
using Netcode;
using StardewValley.Menus;

namespace StardewValley
{
    public sealed class Multiplayer
    {
        public enum DisconnectType { None, ExitedToMainMenu, HostLeft, ServerOfflineMode, LidgrenDisconnect_Unknown, Kicked }

        public static DisconnectType lastDisconnect;
        public readonly List<string> chatInfoMessages = [];

        /// <summary>
        /// Reads a location the host sent; it becomes the current one when a warp is waiting for it or
        /// the host forces it.
        /// </summary>
        public void readActiveLocation(Network.IncomingMessage msg)
        {
            bool forceCurrentLocation = msg.Reader.ReadBoolean();
            NetRoot<GameLocation> root = Game1.readObjectFull<GameLocation>(msg.Reader);
            if ((Game1.locationRequest != null) | forceCurrentLocation)
            {
                LocationRequest? request = Game1.locationRequest;
                if (request != null && request.Location == null) request.Location = root.Value;
                if (forceCurrentLocation) Game1.currentLocation = Game1.player.currentLocation = root.Value;
            }
        }

        /// <summary>
        /// This stub neither translates the key nor sends anything to other players. It joins the
        /// key and arguments with spaces into a local list, unlike the game, which shows the
        /// message in every player's chat.
        /// </summary>
        public void sendChatInfoMessage(string messageKey, params string[] args) =>
            chatInfoMessages.Add(messageKey + (args.Length > 0 ? " " + string.Join(" ", args) : ""));

        public void clientRemotelyDisconnected(DisconnectType disconnectType)
        {
            LogDisconnect(disconnectType);
            Game1.client = null;
            Game1.ExitToTitle(() => TitleMenu.subMenu = new DialogueBox("Disconnected: " + disconnectType));
        }

        public static void LogDisconnect(DisconnectType disconnectType) => lastDisconnect = disconnectType;
    }
}

namespace StardewValley.Network
{
    public sealed class NetIntDictionary<TValue, TField> : NetDictionary<int, TValue, TField>;

    public sealed class NetBundles : NetDictionary<int, bool[], NetArray<bool, NetBool>>;

    public sealed class NetWorldState
    {
        private readonly NetBundles bundles = new();
        private readonly NetIntDictionary<bool, NetBool> bundleRewards = new();
        private readonly NetVector2Dictionary<string, NetString> museumPieces = new();
        private readonly NetIntDelta lostBooksFound = new();
        public readonly NetLongDictionary<Farmer, NetRef<Farmer>> farmhandData = new();

        public NetBundles Bundles => bundles;
        public NetIntDictionary<bool, NetBool> BundleRewards => bundleRewards;
        public NetVector2Dictionary<string, NetString> MuseumPieces => museumPieces;
        public int LostBooksFound { get => lostBooksFound.Value; set => lostBooksFound.Value = value; }
    }

    public sealed class IncomingMessage(byte messageType, long farmerId, byte[] data)
    {
        public byte MessageType => messageType;
        public long FarmerID => farmerId;
        public BinaryReader Reader { get; } = new(new MemoryStream(data));
    }

    public sealed class OutgoingMessage(byte messageType, long farmerId, params object[] data)
    {
        public byte MessageType => messageType;
        public long FarmerID => farmerId;
        public object[] Data => data;
    }

    /// <summary>A joined player's connection to the host; sent messages wait in Sent.</summary>
    public abstract class Client
    {
        public string? connectionMessage;
        public readonly List<OutgoingMessage> Sent = [];
        public readonly List<IncomingMessage> Handled = [];

        public void receiveMessage(IncomingMessage message) => processIncomingMessage(message);
        protected virtual void processIncomingMessage(IncomingMessage message) => Handled.Add(message);
        public virtual void sendMessage(OutgoingMessage message) => Sent.Add(message);
    }

    public sealed class LidgrenClient(string address) : Client
    {
        public readonly string address = address;

        /// <summary>The host closed the connection with this reason; a running game then leaves to the title.</summary>
        public void clientRemotelyDisconnected(string message)
        {
            connectionMessage = message;
            if (Game1.client == this) Game1.multiplayer.clientRemotelyDisconnected(Multiplayer.DisconnectType.LidgrenDisconnect_Unknown);
        }
    }
}

namespace StardewValley.Network.NetEvents
{
    public sealed class SetMailRequest(PlayerActionTarget target, string mailId, MailType mailType, bool add, long? onlyPlayerId = null)
    {
        public readonly PlayerActionTarget Target = target;
        public string FlagId => mailId;

        public void PerformAction(Farmer farmer)
        {
            if (onlyPlayerId is { } only && only != farmer.UniqueMultiplayerID) return;
            if (mailType is MailType.Now or MailType.All) { if (add) farmer.mailbox.Add(mailId); else farmer.mailbox.Remove(mailId); }
            if (mailType is MailType.Tomorrow or MailType.All) Apply(farmer.mailForTomorrow);
            if (mailType is MailType.Received or MailType.All) Apply(farmer.mailReceived);
        }

        private void Apply(NetStringHashSet set) { if (add) set.Add(mailId); else set.Remove(mailId); }
    }

    public sealed class SetSimpleFlagRequest(SimpleFlagType flagType, PlayerActionTarget target, string flagId, bool flagState, long? onlyPlayerId)
    {
        public SimpleFlagType FlagType => flagType;
        public string FlagId => flagId;
        public readonly PlayerActionTarget Target = target;

        public void PerformAction(Farmer farmer)
        {
            if (onlyPlayerId is { } only && only != farmer.UniqueMultiplayerID) return;
            NetStringHashSet set = flagType == SimpleFlagType.EventSeen ? farmer.eventsSeen : farmer.mailReceived;
            if (flagState) set.Add(flagId); else set.Remove(flagId);
        }
    }
}
