/*
 * Runs on a joined, non-host player to get the host's permission before travelling between farms,
 * home and town. Entry wires game events to handlers that share a few fields. Request stores a
 * fresh id in pending and sends a FarmRequest. OnMessage accepts only the Reply.v1 carrying that
 * id, then shows the farm menu or warps, and a one-second check drops any request left unanswered
 * after 15 s. The same handlers also route trade packets, spectator state, dormant farm notices
 * and sleep penalties, and restore movement when a morning wake-up stalls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MultiFarm.Core;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;

namespace MultiFarm.Client
{
    /// <summary>Asks the host farm process for authorization.</summary>
    public sealed class ModEntry : Mod
    {
        /// <summary>
        /// Replaced in Entry by the saved config; the key bindings are read from it on every button
        /// press.
        /// </summary>
        private ClientConfig config = new();
        /// <summary>
        /// Holds a menu or home-confirmation choice until it can run; it is updated every tick and
        /// cleared on title return, on cancel and when spectator mode turns on.
        /// </summary>
        private readonly MenuSelectionQueue menuSelection = new();
        /// <summary>
        /// Other owners' farms, keyed by owner id, named in DormantFarm.v1 messages;
        /// ReleaseDormantFarms removes each from the game once the player is no longer on, in or
        /// under it.
        /// </summary>
        private readonly Dictionary<long, Farm> dormantFarms = [];
        private readonly SpectatorView spectator = new();
        /// <summary>
        /// Id of the single outstanding request; null means none, and any reply with another id is
        /// ignored.
        /// </summary>
        private string pending = null;
        /// <summary>
        /// Decides on reply whether to open the farm menu or warp.
        /// </summary>
        private TravelKind pendingKind;
        /// <summary>
        /// Tick count at sending, compared against the 15000 ms timeout.
        /// </summary>
        private long sentAt = 0;
        /// <summary>
        /// Set on save load when a joining player is not in their own home, so a Home request is
        /// sent automatically.
        /// </summary>
        private bool joining = false;
        /// <summary>
        /// Marks the automatic Home request; if its reply says admission is pending, joining is
        /// re-armed so it is retried.
        /// </summary>
        private bool initialHomePending = false;
        /// <summary>
        /// Zero means the wake-up watch is off; otherwise it is the tick count at which the watch
        /// expires.
        /// </summary>
        private long wakeDeadline = 0;
        /// <summary>
        /// Start of the current stall, reset to 0 whenever a transition or menu interrupts it.
        /// </summary>
        private long blockedSince = 0;

        /// <summary>
        /// Called every tick after each day start. Movement is forced back on only when the player
        /// has stayed in bed, unable to move, for 3000 ms with nothing else going on. Example: the
        /// day starts at t and the stall is first seen at t+1000, so movement returns at t+4000; a
        /// stall first seen after t+27000 never reaches 3000 ms before the deadline, and the watch
        /// simply ends.
        /// </summary>
        private void CheckWake()
        {
            if (wakeDeadline == 0) return;
            long now = Environment.TickCount64;
            Farmer player = Game1.player;
            // These conditions end the watch for the day: the window is over, the session or
            // location no longer applies, it is 7:00 or later, or travel is under way.
            if (now >= wakeDeadline || !MultiFarm.Core.ModEntry.SessionActive || Context.IsMainPlayer || spectator.Enabled || spectator.Active || !Context.IsWorldReady || !IsAtPersonalHome || Game1.timeOfDay >= 700 || pending != null || Game1.locationRequest != null)
            {
                wakeDeadline = 0;
                return;
            }
            // Transitions, menus, events and tool use only restart the stall timer, so a normal
            // wake-up sequence is never cut short.
            if (Game1.newDay || Game1.game1.IsSaving || Game1.fadeToBlack || Game1.globalFade || Game1.fadeToBlackAlpha > 0 || Game1.activeClickableMenu != null || Game1.currentLocation.currentEvent != null || Game1.eventUp || Game1.dialogueUp || Game1.freezeControls || Game1.currentMinigame != null || player.freezePause > 0 || player.UsingTool || player.controller != null || player.passedOut)
            {
                blockedSince = 0;
                return;
            }
            // A player who can already move or is out of bed is not stalled, so the watch ends.
            if (player.CanMove || !player.isInBed.Value)
            {
                wakeDeadline = 0;
                return;
            }
            // A brief pause avoids fighting vanilla wake-up transitions on slower machines.
            if (blockedSince == 0) blockedSince = now;
            if (now - blockedSince < 3000) return;
            wakeDeadline = 0;
            player.CanMove = true;
            Monitor.Log("Restored movement after a stalled wake-up in the personal home.", LogLevel.Info);
        }

        public override void Entry(IModHelper helper)
        {
            // The lobby and spectator patches are installed before any handler can run.
            Harmony harmony = new(ModManifest.UniqueID);
            PrivateLobby.Install(harmony);
            spectator.Install(harmony);

            helper.Events.GameLoop.DayStarted += (_, _) =>
            {
                blockedSince = 0;
                // Only a non-host in an active session gets the 30-second wake-up watch.
                wakeDeadline = MultiFarm.Core.ModEntry.SessionActive && !Context.IsMainPlayer
                    ? Environment.TickCount64 + 30000
                    : 0;
            };
            helper.Events.GameLoop.UpdateTicked += (_, _) => CheckWake();
            helper.Events.GameLoop.ReturnedToTitle += (_, _) => wakeDeadline = 0;

            helper.Events.GameLoop.UpdateTicked += (_, _) =>
            {
                if (MultiFarm.Core.ModEntry.SessionActive) spectator.Update();
            };
            helper.Events.GameLoop.UpdateTicked += (_, _) =>
            {
                if (Game1.activeClickableMenu is not TradeMenu menu) return;
                // An open trade menu is cancelled as soon as the player becomes a spectator or
                // leaves town.
                if (spectator.Enabled || !TradeMenu.InTown) menu.Cancel();
            };
            helper.Events.GameLoop.ReturnedToTitle += (_, _) => spectator.Reset();
            helper.Events.Input.ButtonPressed += (_, e) =>
            {
                if (spectator.ShouldSuppress(e.Button)) Helper.Input.Suppress(e.Button);
            };
            ConnectionRestrictionNotice.Install(harmony, helper.Translation);
            // Read after the Harmony patches; OnButton reads the key bindings from this object at
            // press time.
            config = helper.ReadConfig<ClientConfig>();
            helper.Events.Input.ButtonPressed += OnButton;
            helper.Events.Multiplayer.ModMessageReceived += OnMessage;
            helper.Events.Player.Warped += (_, e) =>
            {
                if (!e.IsLocalPlayer) return;
                if (Worlds.IsPersonal(e.NewLocation))
                    Monitor.Log($"Entered personal farm: {e.NewLocation.NameOrUniqueName}",
                        LogLevel.Info);
                else if (Worlds.IsPersonal(e.NewLocation.GetParentLocation()))
                    Monitor.Log($"Entered personal home: {e.NewLocation.NameOrUniqueName}",
                        LogLevel.Info);
            };
            helper.Events.GameLoop.SaveLoaded += (_, _) =>
                joining = MultiFarm.Core.ModEntry.SessionActive && !Context.IsMainPlayer && !IsAtPersonalHome;
            // Clears all travel state so nothing from the last session leaks into the next one.
            helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
            {
                pending = null;
                joining = false;
                initialHomePending = false;
                menuSelection.Clear();
                dormantFarms.Clear();
            };
            helper.Events.GameLoop.UpdateTicked += (_, _) =>
                ReleaseDormantFarms();
            helper.Events.GameLoop.UpdateTicked += (_, _) => menuSelection.Update(
                Context.IsWorldReady && !Context.IsMainPlayer,
                Context.IsWorldReady ? Game1.currentLocation : null,
                Game1.activeClickableMenu,
                CanTravel,
                Environment.TickCount64
            );
            helper.Events.GameLoop.OneSecondUpdateTicked += (_, _) =>
            {
                if (spectator.Enabled) return;
                // Arriving home by any route ends the join step.
                if (joining && Context.IsWorldReady && IsAtPersonalHome) joining = false;
                // If Request declines to send (pending still null), the flag is cleared so it only
                // marks a request that actually went out.
                if (joining && CanTravel && pending == null) { joining = false; initialHomePending = true; Request(TravelKind.Home); if (pending == null) initialHomePending = false; }
                // Checked once a second, so a request sent at 10000 ms is dropped at the first
                // check after 25000 ms.
                if (pending != null && Environment.TickCount64 - sentAt > 15000)
                { pending = null; initialHomePending = false; Error(T("timeout")); }
            };
        }

        private string T(string key) => Helper.Translation.Get(key);
        /// <summary>
        /// True only when the current location's name matches the player's home location (ordinal),
        /// its parent is a personal farm, and that farm's name yields the player's own id as owner.
        /// </summary>
        private static bool IsAtPersonalHome
        {
            get
            {
                Farmer? player = Game1.player;
                GameLocation location = Game1.currentLocation;
                if (player is null ||
                    !string.Equals(location?.NameOrUniqueName, player.homeLocation.Value,
                        StringComparison.Ordinal) ||
                    !Worlds.IsPersonal(location?.GetParentLocation()) ||
                    !Protocol.TryOwner(location.GetParentLocation()?.Name, out long owner)) return false;
                return owner == player.UniqueMultiplayerID;
            }
        }
        /// <summary>
        /// Every travel path checks this both before sending and again when the reply arrives,
        /// since the player may have become busy in between.
        /// </summary>
        private static bool CanTravel => MultiFarm.Core.ModEntry.SessionActive && Context.IsWorldReady && !Context.IsMainPlayer &&
            Context.IsPlayerFree && !Game1.newDay && !Game1.game1.IsSaving &&
            Game1.locationRequest == null && Game1.player.CanMove &&
            !Game1.player.isInBed.Value && Game1.currentLocation.currentEvent == null;
        /// <summary>
        /// Date-based lock on the farm menu.
        /// </summary>
        private static bool EarlyDaysMenuLocked => TravelAvailability.IsMenuLocked(Game1.year, (int)Game1.season, Game1.dayOfMonth);
        /// <summary>
        /// Order matters: spectators have the three keys swallowed, and the early-days menu lock is
        /// reported before CanTravel, so the message appears even while the player is busy.
        /// </summary>
        private void OnButton(object? sender, ButtonPressedEventArgs e)
        {
            if (!MultiFarm.Core.ModEntry.SessionActive || Context.IsMainPlayer) return;
            if (spectator.Enabled)
            {
                if (e.Button == config.MenuKey || e.Button == config.HomeKey || e.Button == config.TradeKey)
                    Helper.Input.Suppress(e.Button);
                return;
            }
            if (Context.IsWorldReady && !Context.IsMainPlayer && e.Button == config.MenuKey && EarlyDaysMenuLocked)
            {
                Helper.Input.Suppress(e.Button);
                Error(T("menu-locked-early-days"));
                return;
            }
            if (!CanTravel) return;
            if (e.Button == config.TradeKey)
            {
                Helper.Input.Suppress(e.Button);
                if (!TradeMenu.InTown) { Error(T("trade-town")); return; }
                if (pending != null) return;
                var server = Helper.Multiplayer.GetConnectedPlayer(Game1.MasterPlayer.UniqueMultiplayerID);
                // Using != false treats a missing server mod or unknown version (null) the same as
                // a version older than 0.1.16; only a definite false lets trading continue.
                if (server?.GetMod(Protocol.ServerId)?.Version.IsOlderThan("0.1.16") != false)
                { Error(T("trade-version")); return; }
                SendTrade(new TradePacket { Action = "list" }); return;
            }
            if (e.Button == config.MenuKey) { Helper.Input.Suppress(e.Button); Request(TravelKind.Catalog); return; }
            if (e.Button != config.HomeKey) return;
            Helper.Input.Suppress(e.Button);
            // The Home key does nothing while a request is outstanding or any menu is open.
            if (pending != null || Game1.activeClickableMenu != null) return;
            // Captured so ConfirmHome receives the location where the question was asked.
            var origin = Game1.currentLocation;
            origin.createQuestionDialogue(T("confirm-home"),
                [new Response("Yes", T("yes")), new Response("No", T("no"))],
                (_, answer) => menuSelection.ConfirmHome(answer, Game1.activeClickableMenu, origin,
                    () => Request(TravelKind.Home), Environment.TickCount64));
        }

        /// <summary>
        /// Sends at most one request at a time. target is used only by Visit. The id is a new GUID
        /// in "N" format (32 hex digits) and is sent only to the host's MultiFarm.Server mod.
        /// </summary>
        private void Request(TravelKind kind, long target = 0)
        {
            if (spectator.Enabled || !CanTravel || pending != null) return;
            if (TravelAvailability.Blocks(kind, Game1.year, (int)Game1.season, Game1.dayOfMonth))
            {
                Error(T("menu-locked-early-days"));
                return;
            }
            var server = Helper.Multiplayer.GetConnectedPlayer(Game1.MasterPlayer.UniqueMultiplayerID);
            if (server?.GetMod(Protocol.ServerId) == null) { Error(T("no-server")); return; }
            pending = Guid.NewGuid().ToString("N");
            pendingKind = kind;
            sentAt = Environment.TickCount64;
            Helper.Multiplayer.SendMessage(new FarmRequest
            {
                RequestId = pending,
                Kind = kind,
                TargetOwner = target
            }, Protocol.RequestType, modIDs: new[] { Protocol.ServerId }, playerIDs: new[] { server.PlayerID });
        }
        /// <summary>
        /// Skips while a warp is queued. Iterating over a copy lets entries be removed during the
        /// loop. A farm found in Game1.locations is removed at its first match and gets OnRemoved;
        /// if it is not found, only the dictionary entry is dropped. The lookup is flushed once,
        /// and only if something was removed.
        /// </summary>
        private void ReleaseDormantFarms()
        {
            if (dormantFarms.Count == 0 || !Context.IsWorldReady ||
                Game1.locationRequest != null) return;
            GameLocation current = Game1.currentLocation;
            bool removed = false;
            foreach ((long owner, Farm cached) in dormantFarms.ToArray())
            {
                if (current == cached || current?.Root?.Value == cached ||
                    current?.GetParentLocation() == cached) continue;
                dormantFarms.Remove(owner);
                for (int i = 0; i < Game1.locations.Count; i++)
                {
                    if (Game1.locations[i] != cached) continue;
                    Game1.locations.RemoveAt(i);
                    cached.OnRemoved();
                    removed = true;
                    break;
                }
            }
            if (removed) Game1.flushLocationLookup();
        }

        /// <summary>
        /// Trade packets always go to the host player's MultiFarm.Server mod.
        /// </summary>
        private void SendTrade(TradePacket packet) => Helper.Multiplayer.SendMessage(packet,
            TradePacket.Type, modIDs: [Protocol.ServerId],
            playerIDs: [Game1.MasterPlayer.UniqueMultiplayerID]);

        private void OnMessage(object? sender, ModMessageReceivedEventArgs e)
        {
            // Only messages from the host are handled, and only for a joined player in a ready
            // world.
            if (!MultiFarm.Core.ModEntry.SessionActive || !Context.IsWorldReady || Context.IsMainPlayer || e.FromPlayerID != Game1.MasterPlayer.UniqueMultiplayerID) return;
            if (e.Type == TradePacket.Type && (e.FromModID == Protocol.ServerId || e.FromModID == "bramelio.core"))
            {
                var packet = e.ReadAs<TradePacket>();
                var menu = Game1.activeClickableMenu as TradeMenu;
                if (packet.Action == "close")
                {
                    // A finished trade overwrites the listed inventory slots: a count of 0 empties
                    // the slot and an out-of-range index is skipped.
                    if (packet.Notice == "trade-done")
                        foreach (var slot in packet.Slots)
                        {
                            if (slot.Slot < 0 || slot.Slot >= Game1.player.Items.Count) continue;
                            Game1.player.Items[slot.Slot] = slot.Count == 0
                                ? null : ItemRegistry.Create(slot.ItemId, slot.Count, slot.Quality);
                        }
                    // The menu is finished only if the packet belongs to its session; the notice
                    // is shown either way.
                    if (menu != null && menu.State.Session == packet.Session) menu.Finish();
                    Game1.addHUDMessage(new HUDMessage(T(packet.Notice)));
                    return;
                }
                // A packet goes to the open menu when the session matches, or when a menu still
                // waiting on a "list" gets a "wait".
                if (menu != null && (menu.State.Session == packet.Session || (menu.State.Action == "list" && packet.Action == "wait")))
                {
                    menu.Receive(packet);
                    return;
                }
                // A new menu opens only for "list" or "invite" packets while the player is free,
                // in town, not spectating and not travelling; otherwise any packet with a
                // non-empty session is declined with "cancel".
                if (CanTravel && TradeMenu.InTown && !spectator.Enabled && pending == null && packet.Action is "list" or "invite")
                    Game1.activeClickableMenu = new TradeMenu(packet, SendTrade, T);
                else if (packet.Session != "") SendTrade(new TradePacket { Action = "cancel", Session = packet.Session });
                return;
            }
            if (e.Type == Protocol.SpectatorType && (e.FromModID == Protocol.ServerId || e.FromModID == "bramelio.core"))
            {
                var state = e.ReadAs<SpectatorState>();
                spectator.Receive(state);
                // Turning spectator mode on drops the outstanding request, so a late reply no
                // longer matches pending and is ignored.
                if (state.Enabled) { pending = null; menuSelection.Clear(); }
                return;
            }
            if (e.Type == Protocol.DormantFarmType)
            {
                if (e.FromModID != Protocol.ServerId && e.FromModID != "bramelio.core") return;
                // The payload is a location name; the player's own farm and farms Worlds.Find
                // cannot resolve are ignored, and a newer notice replaces the entry for the same
                // owner.
                if (!Protocol.TryOwner(e.ReadAs<string>(), out long owner) ||
                    owner == Game1.player.UniqueMultiplayerID) return;
                if (Worlds.Find(owner) is { } replicated) dormantFarms[owner] = replicated;
                return;
            }
            // All remaining message types are accepted only from MultiFarm.Server.
            if (e.FromModID != Protocol.ServerId) return;
            if (e.Type == Protocol.SleepNoticeType)
            {
                try
                {
                    SleepNotice notice = e.ReadAs<SleepNotice>();
                    // A block time is shown in local HH:mm (for example, 21:30 UTC appears as
                    // 23:30 at UTC+2); without one, the strike count is shown.
                    Error(notice.BlockedUntilUtc is { } until
                        ? Helper.Translation.Get("sleep-block",
                            new { until = until.ToLocalTime().ToString("HH:mm") })
                        : Helper.Translation.Get("sleep-strike",
                            new { count = notice.Strikes }));
                }
                catch (Exception ex) { Monitor.Log(ex.Message, LogLevel.Warn); }
                return;
            }
            if (e.Type != Protocol.ReplyType) return;
            FarmReply? reply;
            try { reply = e.ReadAs<FarmReply>(); }
            catch (Exception ex) { Monitor.Log(ex.Message, LogLevel.Warn); return; }
            // Stale, unrelated or wrong-version replies are dropped without clearing pending.
            if (reply is null || pending == null || reply.RequestId != pending || reply.Version != Protocol.Version) return;
            pending = null;
            // When the automatic Home request fails because admission is pending, joining is
            // re-armed silently, and the next one-second check sends it again.
            bool initialHome = initialHomePending && reply.AdmissionPending;
            initialHomePending = false;
            if (!reply.Success)
            {
                if (initialHome) joining = true; else Error(reply.AdmissionPending ? T("admission-pending") : reply.Error);
                return;
            }
            // The menu is shown only if the player can still travel and the early-days lock has
            // not come into effect meanwhile.
            if (pendingKind == TravelKind.Catalog)
            { if (CanTravel && !EarlyDaysMenuLocked) ShowMenu(reply.Farms); return; }
            if (reply.Destination == null || !CanTravel) return;
            Game1.warpFarmer(reply.Destination, reply.X, reply.Y, 2, reply.IsStructure);
        }

        /// <summary>
        /// Shows the three fixed choices, then at most four other players' farms per page, with
        /// previous/next links and cancel. Example with 9 visitable farms: page 0 lists farms 0–3
        /// with next (4 &lt; 9), page 1 lists 4–7 with both links (8 &lt; 9), and page 2 lists farm
        /// 8 with previous only (12 ≥ 9).
        /// </summary>
        private void ShowMenu(List<FarmInfo> farms, int page = 0)
        {
            var responses = new List<Response>
            {
                new("own", T("own")),
                new("home", T("home")),
                new("town", T("town"))
            };
            // A lazy query that excludes the player's own farm; Skip and Count each evaluate it
            // again.
            var visitable = farms.Where(f => f.OwnerId != Game1.player.UniqueMultiplayerID);
            foreach (var farm in visitable.Skip(page * 4).Take(4))
                responses.Add(new Response("visit:" + farm.OwnerId,
                    $"{farm.OwnerName} — {T(farm.Online ? "online" : "offline")}"));
            if (page > 0) responses.Add(new Response("previous", T("previous")));
            if ((page + 1) * 4 < visitable.Count()) responses.Add(new Response("next", T("next")));
            responses.Add(new Response("cancel", T("cancel")));
            Game1.currentLocation.createQuestionDialogue(T("title"), responses.ToArray(), (_, answer) =>
            {
                if (answer == "cancel") { menuSelection.Clear(); return; }
                // The choice is not run inside the dialogue callback; it is handed to
                // menuSelection along with the current menu, location and tick count.
                menuSelection.Set(Game1.activeClickableMenu, Game1.currentLocation, () =>
                {
                    Monitor.Log($"Executing farm menu selection: {answer}", LogLevel.Trace);
                    switch (answer)
                    {
                        case "own": Request(TravelKind.OwnFarm); break;
                        case "home": Request(TravelKind.Home); break;
                        case "town": Request(TravelKind.Town); break;
                        case "previous": ShowMenu(farms, page - 1); break;
                        case "next": ShowMenu(farms, page + 1); break;
                        default:
                            // Strips the 6-character "visit:" prefix; an id that cannot be parsed
                            // is ignored.
                            if (answer.StartsWith("visit:") && long.TryParse(answer[6..], out long ownerId))
                                Request(TravelKind.Visit, ownerId);
                            break;
                    }
                }, Environment.TickCount64);
            });
        }

        private static void Error(string message) => Game1.addHUDMessage(new HUDMessage(message, HUDMessage.error_type));
    }
}
