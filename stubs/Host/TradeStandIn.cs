/*
 * Part of the stand-in of the companion server mod MultiFarm.Server: the town trade between two
 * online players. It keeps each session's offers and acceptance, checks every offer against the
 * offering player's inventory and money, and on close rewrites both inventories and wallets.
 */
using MultiFarm.Client;
using StardewValley;

namespace MultiFarm.Host;

public sealed class TradeStandIn(Action<long, TradePacket> send)
{
    private sealed class Session(string id, Farmer from, Farmer to)
    {
        public readonly string Id = id;
        public readonly Farmer From = from, To = to;
        public bool Open;
        public int Revision;
        public readonly Dictionary<long, TradeOffer> Offers = new() { [from.UniqueMultiplayerID] = new(), [to.UniqueMultiplayerID] = new() };
        public readonly HashSet<long> Accepted = [];
        public Farmer Other(Farmer farmer) => farmer == From ? To : From;
    }

    private readonly Dictionary<string, Session> sessions = [];

    public string SessionOf(Farmer farmer) => sessions.Values.FirstOrDefault(s => s.From == farmer || s.To == farmer)?.Id ?? "";

    public void Receive(Farmer sender, TradePacket packet)
    {
        if (packet.Action == "list")
        {
            var others = Game1.getOnlineFarmers().Where(farmer => farmer != sender && farmer.currentLocation?.NameOrUniqueName == "Town").ToList();
            send(sender.UniqueMultiplayerID, new() { Action = "list", Players = others.Select(f => f.UniqueMultiplayerID).ToArray(), Names = others.Select(f => f.Name).ToArray() });
            return;
        }
        if (packet.Action == "request")
        {
            if (Game1.GetPlayer(packet.Peer) is not { isOnline: true } partner || partner == sender) return;
            var created = new Session(Guid.NewGuid().ToString("N"), sender, partner);
            sessions[created.Id] = created;
            send(sender.UniqueMultiplayerID, new() { Action = "wait", Session = created.Id, Name = partner.Name, Peer = partner.UniqueMultiplayerID });
            send(partner.UniqueMultiplayerID, new() { Action = "invite", Session = created.Id, Name = sender.Name, Peer = sender.UniqueMultiplayerID });
            return;
        }
        if (!sessions.TryGetValue(packet.Session, out Session? session) || (sender != session.From && sender != session.To)) return;
        switch (packet.Action)
        {
            case "join" when sender == session.To:
                session.Open = true;
                break;
            case "offer" when session.Open && Valid(sender, packet.Mine):
                session.Offers[sender.UniqueMultiplayerID] = packet.Mine;
                session.Accepted.Clear();
                break;
            case "accept" when session.Open:
                session.Accepted.Add(sender.UniqueMultiplayerID);
                if (session.Accepted.Count == 2) { Complete(session); return; }
                break;
            case "cancel":
                sessions.Remove(session.Id);
                foreach (Farmer farmer in new[] { session.From, session.To })
                    send(farmer.UniqueMultiplayerID, new() { Action = "close", Session = session.Id, Notice = "trade-cancelled" });
                return;
        }
        session.Revision++;
        if (session.Open) Publish(session);
    }

    /// <summary>An offer must name a tradeable stack the player holds, in at most its count, and gold the player has.</summary>
    private static bool Valid(Farmer farmer, TradeOffer offer) =>
        offer.Gold >= 0 && offer.Gold <= farmer.Money && (offer.Slot < 0 ||
            offer.Slot < farmer.Items.Count && farmer.Items[offer.Slot] is { } item && TradeOffer.Allowed(item) &&
            item.QualifiedItemId == offer.ItemId && item.Quality == offer.Quality && offer.Count > 0 && offer.Count <= item.Stack);

    private void Publish(Session session)
    {
        foreach (Farmer farmer in new[] { session.From, session.To })
        {
            Farmer other = session.Other(farmer);
            send(farmer.UniqueMultiplayerID, new()
            {
                Action = "open", Session = session.Id, Revision = session.Revision, Name = other.Name, Peer = other.UniqueMultiplayerID,
                Mine = session.Offers[farmer.UniqueMultiplayerID], Theirs = session.Offers[other.UniqueMultiplayerID],
                Accepted = session.Accepted.Contains(farmer.UniqueMultiplayerID), PeerAccepted = session.Accepted.Contains(other.UniqueMultiplayerID)
            });
        }
    }

    /// <summary>Swaps the offers: each side's offered stack leaves its slot and goes to the other, gold likewise.</summary>
    private void Complete(Session session)
    {
        sessions.Remove(session.Id);
        if (!session.Offers.All(pair => Valid(Game1.GetPlayer(pair.Key)!, pair.Value)))
        {
            Receive(session.From, new() { Action = "cancel", Session = session.Id });
            return;
        }
        var changed = new Dictionary<Farmer, HashSet<int>> { [session.From] = [], [session.To] = [] };
        foreach (Farmer giver in new[] { session.From, session.To })
        {
            TradeOffer offer = session.Offers[giver.UniqueMultiplayerID];
            Farmer taker = session.Other(giver);
            giver.Money -= offer.Gold;
            taker.Money += offer.Gold;
            if (offer.Slot < 0) continue;
            Item stack = giver.Items[offer.Slot]!;
            stack.Stack -= offer.Count;
            if (stack.Stack == 0) giver.Items[offer.Slot] = null;
            changed[giver].Add(offer.Slot);
            int slot = taker.Items.IndexOf(null);
            if (slot < 0) continue;
            taker.Items[slot] = ItemRegistry.Create(offer.ItemId, offer.Count, offer.Quality);
            changed[taker].Add(slot);
        }
        foreach (Farmer farmer in changed.Keys)
            send(farmer.UniqueMultiplayerID, new()
            {
                Action = "close", Session = session.Id, Notice = "trade-done",
                Slots = changed[farmer].Select(slot => farmer.Items[slot] is { } item
                    ? new TradeOffer { Slot = slot, ItemId = item.QualifiedItemId, Count = item.Stack, Quality = item.Quality }
                    : new TradeOffer { Slot = slot }).ToArray()
            });
    }
}
