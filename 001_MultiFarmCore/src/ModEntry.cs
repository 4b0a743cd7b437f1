/*
 * Switches the multiplayer patches on and off with the session. A session is active when the
 * companion server mod is loaded locally, or when the host peer reports having it; returning to
 * title goes back to the local state. Install applies each patch group and then patches vanilla
 * game methods directly. If any step throws, every patch under this Harmony id is removed and the
 * error is rethrown. On each tick, a non-host client with personal progress enabled samples held
 * donation items and calls Flush(false).
 */
using HarmonyLib;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Extensions;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewModdingAPI;
using StardewModdingAPI.Events;

namespace MultiFarm.Core;

public sealed class ModEntry : Mod
{
    /// <summary>
    /// Becomes true only after Install finishes without throwing.
    /// </summary>
    public static bool SessionActive { get; private set; }

    public override void Entry(IModHelper helper)
    {
        var harmony = new Harmony(ModManifest.UniqueID);
        var localServer = helper.ModRegistry.IsLoaded(Protocol.ServerId);
        if (localServer) SetSession(true);
        // Only the host's peer context changes the session; contexts from other peers are ignored.
        helper.Events.Multiplayer.PeerContextReceived += (_, e) => { if (e.Peer.IsHost) SetSession(e.Peer.GetMod(Protocol.ServerId) is not null); };
        helper.Events.GameLoop.ReturnedToTitle += (_, _) => SetSession(localServer);
        helper.Events.GameLoop.UpdateTicked += (_, _) => { if (SessionActive && Context.IsWorldReady && !Context.IsMainPlayer && PersonalProgress.Enabled) { DonationRecovery.CaptureActive(); PersonalProgress.Current?.Flush(false); } };

        void SetSession(bool enabled)
        {
            // Repeating the current state does nothing, so Install never runs twice in one
            // session.
            if (enabled == SessionActive) return;
            if (!enabled)
            {
                SessionActive = false;
                // Unpatching by this instance's id removes only the patches this mod applied.
                harmony.UnpatchAll(harmony.Id);
                ReliableAcks.ResetInstallation();
                Monitor.Log("MultiFarm session ended. Restored standard game behavior.", LogLevel.Info);
                return;
            }

            try
            {
                Install(harmony);
                SessionActive = true;
            }
            catch
            {
                harmony.UnpatchAll(harmony.Id);
                ReliableAcks.ResetInstallation();
                throw;
            }
        }
    }

    /// <summary>
    /// Module installers run first, then the direct patches on game methods; CabinConstruction is
    /// called with true.
    /// </summary>
    private void Install(Harmony harmony)
    {
        SeasonPresentation.Install(harmony);
        ReliableAcks.Install(harmony);
        NameCodes.Install(harmony);
        PersonalProgress.InstallFieldPatches(harmony);
        ProgressSavePatches.Install(harmony);
        ProgressRoomPatches.Install(harmony);
        DonationRecovery.InstallClientHooks(harmony);
        CabinConstruction.Install(harmony, true);

        harmony.Patch(
            AccessTools.Method(typeof(SaveGame), nameof(SaveGame.loadDataToLocations)),
            prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.RestoreLocations)));
        harmony.Patch(
            AccessTools.Method(typeof(Farm), nameof(Farm.AddDefaultBuildings)),
            prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.DefaultBuildings)));
        harmony.Patch(
            AccessTools.Method(typeof(Multiplayer), nameof(Multiplayer.readActiveLocation)),
            transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.RegisterIncomingLocation)));
        harmony.Patch(
            AccessTools.Method(typeof(Farm), nameof(Farm.GetMainFarmHouse)),
            prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.MainHouse)));
        harmony.Patch(
            AccessTools.Method(typeof(Farm), nameof(Farm.getShippingBin)),
            prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.ShippingBin)));
        // warpFarmer has overloads, so this overload is picked by its parameter types.
        harmony.Patch(
            AccessTools.Method(typeof(Game1), nameof(Game1.warpFarmer), [typeof(LocationRequest), typeof(int), typeof(int), typeof(int)]),
            prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.ReturnToOwnFarm)));

        // Shipping through the farm and through a shipping bin building both go to RecordShipment.
        harmony.Patch(
            AccessTools.Method(typeof(Farm), nameof(Farm.shipItem)),
            postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RecordShipment)));
        harmony.Patch(
            AccessTools.Method(typeof(ShippingBin), nameof(ShippingBin.shipItem)),
            postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RecordShipment)));
        harmony.Patch(
            AccessTools.Method(typeof(ShippingBin), nameof(ShippingBin.leftClicked)),
            postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.RecordQuickShipment)));
        // The shipping bin menu prefix runs before the game sets up the bin's menu.
        harmony.Patch(
            AccessTools.Method(typeof(ItemGrabMenu), nameof(ItemGrabMenu.initializeShippingBin)),
            prefix: new HarmonyMethod(typeof(PersonalShipping), nameof(PersonalShipping.SanitizeLast)));
        harmony.Patch(
            AccessTools.Method(typeof(ItemGrabMenu), nameof(ItemGrabMenu.receiveLeftClick)),
            prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.GuardShipmentRecovery)));
        // Prefix on the manor house money transfer, handled by BlockMoneyTransfer.
        harmony.Patch(
            AccessTools.Method(typeof(ManorHouse), nameof(ManorHouse.sendMoney)),
            prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.BlockMoneyTransfer)));
        // Both mailbox position lookups, per farmer and per farm, are answered by PersonalMail
        // prefixes.
        harmony.Patch(
            AccessTools.Method(typeof(Farmer), nameof(Farmer.getMailboxPosition)),
            prefix: new HarmonyMethod(typeof(PersonalMail), nameof(PersonalMail.FarmerPosition)));
        harmony.Patch(
            AccessTools.Method(typeof(Farm), nameof(Farm.GetMainMailboxPosition)),
            prefix: new HarmonyMethod(typeof(PersonalMail), nameof(PersonalMail.FarmPosition)));
        harmony.Patch(
            AccessTools.Method(typeof(Farm), nameof(Farm.draw)),
            transpiler: new HarmonyMethod(typeof(Patches), nameof(Patches.MailMarker)));
        Monitor.Log("MultiFarm shared location/save patches loaded.", LogLevel.Info);
    }
}
