/*
 * Harmony patches that make community center, museum, Joja and movie theater progress follow a
 * per-farmer owner instead of the host. Most redirects resolve a farmer through RoomOwner,
 * OwnerMaster or PersonalProgress.Current and substitute that farmer's mail, bundles or rewards
 * for the host's. Transpilers swap specific calls or field loads for static helpers with matching
 * stack shapes, and some of them throw if the expected call count is not found. Mail changes flow
 * through RequestMail and AllowMailRequest, which share the thread-static applyingOwnMail flag so
 * only redirected requests reach SetMailRequest.PerformAction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Reflection.Emit;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Locations;
using StardewValley.Network.NetEvents;
using HarmonyLib;
using xTile.Dimensions;

namespace MultiFarm.Core
{
    public static class ProgressRoomPatches
    {
        /// <summary>
        /// True only while RequestMail runs its own SetMailRequest, so AllowMailRequest lets that
        /// one request through; being thread-static keeps other threads from seeing it.
        /// </summary>
        [ThreadStatic]
        private static bool applyingOwnMail;

        /// <summary>
        /// Registers every patch; call it once with the mod's Harmony instance, since repeated
        /// calls would stack duplicate prefixes and transpilers.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            MuseumProgress.Install(harmony);
            PersonalGreenhouse.Install(harmony);
            CommunityCenterFinale.Install(harmony);
            PersonalTransit.Install(harmony);
            harmony.Patch(AccessTools.Method(typeof(JojaMart), "buyMovieTheater"),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(AllowTheaterPurchase)),
                transpiler: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(TheaterDateAccess)));
            harmony.Patch(AccessTools.Method(typeof(Town), "resetLocalState"),
                transpiler: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(TheaterDateAccess)));
            // Only the performAction overload taking (string[], Farmer, Location) is targeted.
            harmony.Patch(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.performAction), new[] { typeof(string[]), typeof(Farmer), typeof(Location) }),
                transpiler: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(TheaterAccess)));

            Type[] bundleTypes = { typeof(CommunityCenter), typeof(LibraryMuseum), typeof(JojaMart), typeof(JojaCDMenu), typeof(JunimoNoteMenu) };
            foreach (Type type in bundleTypes)
            {
                // Scans only methods declared on each type itself, with real bodies and no open
                // generics, because GetOriginalInstructions needs IL to read.
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(method => !method.IsAbstract && !method.ContainsGenericParameters && method.GetMethodBody() != null))
                {
                    // A method is rewritten only if its IL calls the MasterPlayer getter, or, for
                    // JojaMart alone, the IsMasterGame getter; others stay untouched.
                    if (PatchProcessor.GetOriginalInstructions(method).Any(code => code.Calls(AccessTools.PropertyGetter(typeof(Game1), nameof(Game1.MasterPlayer))) || (type == typeof(JojaMart) && code.Calls(AccessTools.PropertyGetter(typeof(Game1), nameof(Game1.IsMasterGame))))))
                        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(OwnerReferences)));
                }
                // Constructors of the two bundle menus are rewritten unconditionally;
                // OwnerReferences passes through any constructor with no host reference unchanged.
                if (type == typeof(JojaCDMenu) || type == typeof(JunimoNoteMenu))
                    foreach (ConstructorInfo constructor in type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        harmony.Patch(constructor, transpiler: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(OwnerReferences)));
            }

            harmony.Patch(AccessTools.Method(typeof(Game1), nameof(Game1.addMailForTomorrow)),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(QueueMail)));
            harmony.Patch(AccessTools.Method(typeof(FarmerTeam), nameof(FarmerTeam.RequestSetMail)),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(RequestMail)));
            harmony.Patch(AccessTools.Method(typeof(SetMailRequest), nameof(SetMailRequest.PerformAction)),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(AllowMailRequest)));
            harmony.Patch(AccessTools.Method(typeof(FarmerTeam), nameof(FarmerTeam.AddAnyBroadcastedMail)),
                transpiler: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(FilterSharedMail)));
            harmony.Patch(AccessTools.Method(typeof(Utility), nameof(Utility.doesAnyFarmerHaveOrWillReceiveMail)),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(OwnMail)));
            harmony.Patch(AccessTools.Method(typeof(Utility), nameof(Utility.doesMasterPlayerHaveMailReceivedButNotMailForTomorrow)),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(ReceivedMail)));

            harmony.Patch(AccessTools.Method(typeof(CommunityCenter), "doAreaCompleteReward"), prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(AreaReward)));
            harmony.Patch(AccessTools.Method(typeof(Multiplayer), nameof(Multiplayer.sendChatInfoMessage)), prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(AllowProgressAnnouncement)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(CommunityCenter), nameof(CommunityCenter.bundles)), prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(RoomBundles)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(CommunityCenter), nameof(CommunityCenter.bundleRewards)), prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(RoomRewards)));
            harmony.Patch(AccessTools.Method(typeof(CommunityCenter), nameof(CommunityCenter.UpdateWhenCurrentLocation)), prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(BindMissedRewardsChest)));
            harmony.Patch(AccessTools.Method(typeof(ItemGrabMenu), nameof(ItemGrabMenu.receiveLeftClick)),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(AllowRewardPickup)),
                postfix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(FlushRewardPickup)));
            harmony.Patch(AccessTools.Method(typeof(ItemGrabMenu), nameof(ItemGrabMenu.receiveRightClick)),
                prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(TakeWholeBundleReward)));

            // Both the getter and setter of each flag are patched, so reads and writes go through
            // the same mail entry.
            foreach (string flag in new[] { nameof(Farmer.canUnderstandDwarves), nameof(Farmer.hasRustyKey) })
            {
                harmony.Patch(AccessTools.PropertyGetter(typeof(Farmer), flag), prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(RewardFlag)));
                harmony.Patch(AccessTools.PropertySetter(typeof(Farmer), flag), prefix: new HarmonyMethod(typeof(ProgressRoomPatches), nameof(SetRewardFlag)));
            }
        }

        /// <summary>
        /// Returns null unless personal progress is enabled, the location is private, and its name
        /// maps to an owner id; the resulting id is then looked up as a player.
        /// </summary>
        public static Farmer RoomOwner(GameLocation location)
        {
            if (PersonalProgress.Enabled && ProgressLocations.IsPrivate(location) && ProgressLocations.TryOwner(location.NameOrUniqueName, out _, out long owner))
                return Game1.GetPlayer(owner);
            return null;
        }

        /// <summary>
        /// Falls back to the host when there is no current personal progress, so unpatched
        /// behaviour is kept.
        /// </summary>
        public static Farmer OwnerMaster()
        {
            return PersonalProgress.Current?.Owner ?? Game1.MasterPlayer;
        }

        /// <summary>
        /// Prefers the owner of the given private room and otherwise falls back to OwnerMaster.
        /// </summary>
        public static Farmer RoomMaster(GameLocation location)
        {
            return RoomOwner(location) ?? OwnerMaster();
        }

        /// <summary>
        /// Clients with personal progress are treated as authoritative for Joja actions, as the
        /// host always is.
        /// </summary>
        public static bool JojaAuthority()
        {
            return Game1.IsMasterGame || (Game1.IsClient && PersonalProgress.Current != null);
        }

        /// <summary>
        /// Each load of FarmerTeam.theaterBuildDate becomes a static call taking the same
        /// FarmerTeam from the stack and returning a NetLong, so the surrounding IL needs no
        /// change.
        /// </summary>
        private static IEnumerable<CodeInstruction> TheaterDateAccess(IEnumerable<CodeInstruction> source)
        {
            FieldInfo field = AccessTools.Field(typeof(FarmerTeam), nameof(FarmerTeam.theaterBuildDate));
            foreach (CodeInstruction code in source)
            {
                if (code.LoadsField(field))
                {
                    // Copying the instruction keeps its labels and exception blocks, so branches
                    // into this point still land correctly.
                    yield return new CodeInstruction(code) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(ProgressRoomPatches), nameof(TheaterConstructionDate)) };
                }
                else
                {
                    yield return code;
                }
            }
        }

        public static Netcode.NetLong TheaterConstructionDate(FarmerTeam team)
        {
            // Uses the current farmer's own build date when personal progress is active, otherwise
            // the team's shared value.
            return PersonalProgress.Current?.TheaterBuildDate ?? team.theaterBuildDate;
        }

        /// <summary>
        /// For response 0, when the owner already has or will receive ccMovieTheater, the original
        /// purchase is skipped and reported as successful; a null Current compares as not true and
        /// runs the original.
        /// </summary>
        private static bool AllowTheaterPurchase(int response, ref bool __result)
        {
            if (response != 0 || PersonalProgress.Current?.Owner.hasOrWillReceiveMail("ccMovieTheater") != true)
                return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Only a hasOrWillReceiveMail call placed directly after the ldstr "ccMovieTheater" is
        /// replaced, since found is set from the previous instruction alone.
        /// </summary>
        private static IEnumerable<CodeInstruction> TheaterAccess(IEnumerable<CodeInstruction> source)
        {
            MethodInfo hasMail = AccessTools.Method(typeof(Farmer), nameof(Farmer.hasOrWillReceiveMail));
            bool found = false;
            int checks = 0;
            foreach (CodeInstruction code in source)
            {
                if (found && code.Calls(hasMail))
                {
                    checks++;
                    yield return new CodeInstruction(code) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(ProgressRoomPatches), nameof(HasTheaterAccess)) };
                }
                else
                {
                    yield return code;
                }
                found = code.opcode == OpCodes.Ldstr && object.Equals(code.operand, "ccMovieTheater");
            }
            // Exactly four such checks must be rewritten; any other count throws so the patch
            // fails instead of applying partially.
            if (checks != 4)
                throw new InvalidOperationException("Unexpected movie theater entrance layout.");
        }

        /// <summary>
        /// Matches the instance call's stack shape (farmer, then mail id); with personal progress
        /// it checks only the owner's received mail, not mail still queued for tomorrow.
        /// </summary>
        public static bool HasTheaterAccess(Farmer host, string mailId)
        {
            ProgressRuntime progress = PersonalProgress.Current;
            return progress == null ? host.hasOrWillReceiveMail(mailId) : progress.Owner.mailReceived.Contains(mailId);
        }

        private static IEnumerable<CodeInstruction> OwnerReferences(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        {
            MethodInfo master = AccessTools.PropertyGetter(typeof(Game1), nameof(Game1.MasterPlayer));
            MethodInfo authority = AccessTools.PropertyGetter(typeof(Game1), nameof(Game1.IsMasterGame));
            foreach (CodeInstruction code in source)
            {
                if (code.Calls(master))
                {
                    // Inside instance methods of GameLocation subclasses, the location itself
                    // (argument 0) is pushed so RoomMaster can use that room's owner.
                    if (!__originalMethod.IsStatic && typeof(GameLocation).IsAssignableFrom(__originalMethod.DeclaringType))
                    {
                        // The copied instruction becomes the ldarg_0, so any labels on the
                        // original call stay at the start of the replacement sequence.
                        yield return new CodeInstruction(code) { opcode = OpCodes.Ldarg_0, operand = null };
                        yield return CodeInstruction.Call(typeof(ProgressRoomPatches), nameof(RoomMaster));
                    }
                    else
                    {
                        yield return new CodeInstruction(code) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(ProgressRoomPatches), nameof(OwnerMaster)) };
                    }
                }
                else if (__originalMethod.DeclaringType == typeof(JojaMart) && code.Calls(authority))
                {
                    yield return new CodeInstruction(code) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(ProgressRoomPatches), nameof(JojaAuthority)) };
                }
                else
                {
                    yield return code;
                }
            }
        }

        public static bool IsProgressMail(string id)
        {
            // Null or empty ids are never progress mail.
            if (string.IsNullOrEmpty(id))
                return false;
            // Marker strings are stripped first, so "ccPantry%&NL&%" is checked as "ccPantry" and
            // matches.
            id = id.Replace("%&NL&%", "").Replace("%&SM&%", "").Replace("%&MFT&%", "");
            // Prefix checks are ordinal and case-sensitive, so "JojaMember" needs its own test;
            // "lb_" ids count only for numbers 1 to 21, e.g. "lb_5" matches and "lb_22" does not.
            return id == "JojaMember"
                || id.StartsWith("joja", StringComparison.Ordinal)
                || id.StartsWith("cc", StringComparison.Ordinal)
                || id.StartsWith("museum", StringComparison.Ordinal)
                || (id.StartsWith("lb_", StringComparison.Ordinal) && int.TryParse(id.AsSpan(3), out int number) && number >= 1 && number <= 21)
                || id == "lostBookFound"
                || id == "HasRustyKey" || id == "HasDwarvishTranslationGuide" || id == "OpenedSewer" || id == "abandonedJojaMartAccessible";
        }

        /// <summary>
        /// Prefix on RequestSetMail: non-progress mail or a disabled feature runs the original;
        /// progress mail with no current farmer is dropped entirely.
        /// </summary>
        private static bool RequestMail(string mailId, MailType mailType, bool add)
        {
            if (!PersonalProgress.Enabled || !IsProgressMail(mailId))
                return true;
            ProgressRuntime progress = PersonalProgress.Current;
            if (progress == null)
                return false;
            // The previous flag value is saved and restored in finally, so nested calls or an
            // exception from PerformAction leave the flag as it was.
            bool wasApplying = applyingOwnMail;
            applyingOwnMail = true;
            try
            {
                // The request is applied directly to the owner instead of being sent through the
                // team, so the change stays with that farmer.
                new SetMailRequest(PlayerActionTarget.Current, mailId, mailType, add).PerformAction(progress.Owner);
            }
            finally
            {
                applyingOwnMail = wasApplying;
            }
            return false;
        }

        private static bool AllowMailRequest(SetMailRequest __instance)
        {
            // Blocks every progress mail request while the feature is enabled, unless it comes
            // from RequestMail's own call.
            return applyingOwnMail || !PersonalProgress.Enabled || !IsProgressMail(__instance.FlagId);
        }

        /// <summary>
        /// The single NetHashSet&lt;string&gt;.GetEnumerator call in AddAnyBroadcastedMail is
        /// swapped for a filtered enumerator; a different count throws so a changed layout fails
        /// loudly.
        /// </summary>
        private static IEnumerable<CodeInstruction> FilterSharedMail(IEnumerable<CodeInstruction> source)
        {
            MethodInfo enumerator = AccessTools.Method(typeof(Netcode.NetHashSet<string>), nameof(Netcode.NetHashSet<string>.GetEnumerator), Type.EmptyTypes);
            int replaced = 0;
            foreach (CodeInstruction code in source)
            {
                if (!code.Calls(enumerator))
                    yield return code;
                else
                {
                    replaced++;
                    yield return new CodeInstruction(code) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(ProgressRoomPatches), nameof(SharedMailEntries)) };
                }
            }
            if (replaced != 1)
                throw new InvalidOperationException("Unexpected broadcasted-mail enumeration layout.");
        }

        public static IEnumerator<string> SharedMailEntries(Netcode.NetStringHashSet entries)
        {
            // Progress mail is left out of broadcast mail only while the feature is enabled;
            // otherwise every entry is kept.
            return entries.Where(id => !PersonalProgress.Enabled || !IsProgressMail(id)).GetEnumerator();
        }

        /// <summary>
        /// For progress mail with a current farmer, the answer comes from that owner alone rather
        /// than from any farmer.
        /// </summary>
        private static bool OwnMail(string id, ref bool __result)
        {
            ProgressRuntime progress;
            if (!IsProgressMail(id) || (progress = PersonalProgress.Current) == null)
                return true;
            __result = progress.Owner.hasOrWillReceiveMail(id);
            return false;
        }

        private static bool ReceivedMail(string mailID, ref bool __result)
        {
            ProgressRuntime progress;
            if (!IsProgressMail(mailID) || (progress = PersonalProgress.Current) == null)
                return true;
            Farmer owner = progress.Owner;
            // True when the owner has received the id, with or without the no-letter marker, and
            // neither form is still queued; e.g. "ccVault" received and not in mailForTomorrow
            // gives true.
            __result = (owner.mailReceived.Contains(mailID) || owner.mailReceived.Contains(mailID + "%&NL&%"))
                && !owner.mailForTomorrow.Contains(mailID) && !owner.mailForTomorrow.Contains(mailID + "%&NL&%");
            return false;
        }

        /// <summary>
        /// Redirects progress mail queued for tomorrow from the caller to the current owner's
        /// queue.
        /// </summary>
        private static bool QueueMail(string mailName, bool noLetter)
        {
            ProgressRuntime progress;
            if (!IsProgressMail(mailName) || (progress = PersonalProgress.Current) == null)
                return true;
            QueueFor(progress.Owner, mailName, noLetter);
            return false;
        }

        public static void QueueFor(Farmer owner, string id, bool noLetter)
        {
            // Skips ids the owner already has or will receive, so repeated calls add nothing;
            // noLetter appends the marker that suppresses a letter.
            if (!owner.hasOrWillReceiveMail(id))
                owner.mailForTomorrow.Add(id + (noLetter ? "%&NL&%" : ""));
        }

        private static bool AreaReward(CommunityCenter __instance, int whichArea)
        {
            // A private room's owner takes priority, then the current farmer; with neither, the
            // game's own reward runs.
            Farmer owner = RoomOwner(__instance) ?? PersonalProgress.Current?.Owner;
            if (owner == null)
                return true;
            // Area numbers 0 to 5 map to completion mail; any other number maps to an empty id and
            // queues nothing.
            string mail = whichArea switch
            {
                0 => "ccPantry",
                1 => "ccCraftsRoom",
                2 => "ccFishTank",
                3 => "ccBoilerRoom",
                4 => "ccVault",
                5 => "ccBulletin",
                _ => ""
            };
            if (mail.Length > 0)
                QueueFor(owner, mail, noLetter: true);
            // The bulletin area also queues a visible thank-you letter alongside its silent
            // completion flag.
            if (whichArea == 5)
                QueueFor(owner, "ccBulletinThankYou", noLetter: false);
            // Once an owner is found the original reward code is always skipped, so its host-wide
            // effects do not run.
            return false;
        }

        private static bool AllowProgressAnnouncement(string messageKey)
        {
            // While personal progress is active, the listed bundle, museum and lost book chat
            // messages are suppressed; all other keys pass.
            return PersonalProgress.Current == null || !(messageKey == "Bundle" || messageKey == "BundleDonate" || messageKey == "MuseumComplete" || messageKey == "Museum40" || messageKey == "donation" || messageKey == "LostBook");
        }

        private static void BindMissedRewardsChest(CommunityCenter __instance)
        {
            // Only private community centers are touched, and only when their missed-rewards chest
            // has no location yet.
            if (!PersonalProgress.Enabled || !ProgressLocations.IsPrivate(__instance))
                return;
            var chest = __instance.missedRewardsChest.Value;
            if (chest != null && chest.Location == null)
                chest.Location = __instance;
        }

        private static bool IsPersonalRewardMenu(ItemGrabMenu menu)
        {
            // A menu counts as a personal reward menu when opened from a bundle menu, or from a
            // private community center or museum, and a current farmer exists.
            bool communityReward = menu.context is JunimoNoteMenu
                || (menu.context is GameLocation room && (room is CommunityCenter || room is LibraryMuseum) && ProgressLocations.IsPrivate(room));
            return communityReward && PersonalProgress.Current != null;
        }

        private static Item RewardAt(ItemGrabMenu menu, int x, int y)
        {
            // Returns null while an item is held, when the receiving menu is hidden, or when
            // ItemsToGrabMenu is not an InventoryMenu.
            if (menu.heldItem != null || !menu.showReceivingMenu || menu.ItemsToGrabMenu is not InventoryMenu reward)
                return null;
            int index = reward.getInventoryPositionOfClick(x, y);
            // Out-of-range slots, including a click outside any slot, give null.
            return index >= 0 && index < reward.actualInventory.Count ? reward.actualInventory[index] : null;
        }

        private static bool AllowRewardPickup(ItemGrabMenu __instance, int x, int y)
        {
            Item item = IsPersonalRewardMenu(__instance) ? RewardAt(__instance, x, y) : null;
            // In personal reward menus a click on a reward is blocked unless it fits in the
            // player's inventory; the two listed item ids are let through regardless.
            return item == null || item.QualifiedItemId == "(O)326" || item.QualifiedItemId == "(O)434" || Game1.player.couldInventoryAcceptThisItem(item);
        }

        private static void FlushRewardPickup(ItemGrabMenu __instance)
        {
            // Runs after every left click in a personal reward menu, so any reward taken is
            // flushed for the local player.
            if (IsPersonalRewardMenu(__instance))
                PersonalProgress.Flush(Game1.player);
        }

        private static bool TakeWholeBundleReward(ItemGrabMenu __instance, int x, int y, bool playSound)
        {
            // Applies only to bundle menus and community centers, not the museum, and only when
            // the click is on a reward.
            if (!IsPersonalRewardMenu(__instance) || (__instance.context is not JunimoNoteMenu && __instance.context is not CommunityCenter) || RewardAt(__instance, x, y) == null)
                return true;
            // Replays the right click as a left click so the whole stack is taken through the same
            // checked path, then skips the original right click.
            __instance.receiveLeftClick(x, y, playSound);
            return false;
        }

        /// <summary>
        /// Getter prefix: a private community center returns its owner's bundle data; other rooms
        /// use the game's own field.
        /// </summary>
        private static bool RoomBundles(CommunityCenter __instance, ref NetBundles __result)
        {
            Farmer owner = RoomOwner(__instance);
            if (owner == null)
                return true;
            __result = PersonalProgress.Get(owner).Bundles;
            return false;
        }

        /// <summary>
        /// Same redirect as RoomBundles, but for the bundle reward flags.
        /// </summary>
        private static bool RoomRewards(CommunityCenter __instance, ref NetIntDictionary<bool, Netcode.NetBool> __result)
        {
            Farmer owner = RoomOwner(__instance);
            if (owner == null)
                return true;
            __result = PersonalProgress.Get(owner).Rewards;
            return false;
        }

        /// <summary>
        /// Getter and setter names such as get_hasRustyKey end with the flag name; any method not
        /// ending in hasRustyKey maps to the dwarvish guide id.
        /// </summary>
        private static string RewardFlagId(MethodBase method) => method.Name.EndsWith("hasRustyKey", StringComparison.Ordinal) ? "HasRustyKey" : "HasDwarvishTranslationGuide";

        /// <summary>
        /// While enabled, each farmer's flag reads from that farmer's own mailReceived, so the two
        /// flags are never shared.
        /// </summary>
        private static bool RewardFlag(Farmer __instance, MethodBase __originalMethod, ref bool __result)
        {
            if (!PersonalProgress.Enabled)
                return true;
            __result = __instance.mailReceived.Contains(RewardFlagId(__originalMethod));
            return false;
        }

        /// <summary>
        /// The setter writes only to mail: true adds the id and false removes it, and the original
        /// setter is skipped.
        /// </summary>
        private static bool SetRewardFlag(Farmer __instance, MethodBase __originalMethod, bool value)
        {
            if (!PersonalProgress.Enabled)
                return true;
            string id = RewardFlagId(__originalMethod);
            if (value)
                __instance.mailReceived.Add(id);
            else
                __instance.mailReceived.Remove(id);
            return false;
        }
    }
}
