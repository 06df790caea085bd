/*
 * Runs as a BepInEx plugin that applies every Harmony patch declared in this assembly, then, if an
 * assembly named CraftFromContainers is loaded, wraps several of its Prefix methods with a
 * finalizer that swallows their exceptions. The patches prune null or incomplete entries from
 * recipe lists, piece tables and smelter or cooking station conversion lists, in place, before
 * game code walks them. Other patches fill in missing drop prefabs on inventory items by looking
 * them up in ObjectDB. SmelterHelper holds the shared cleanup and prefab-repair routines that most
 * patches delegate to. Most patch bodies catch and log their own exceptions instead of letting
 * them reach the game.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PelriZo
{
    /// <summary>
    /// The GUID here is the same string used as the Harmony id in Awake. The soft dependency makes
    /// BepInEx load CraftFromContainers first when it is installed, without requiring it.
    /// </summary>
    [BepInPlugin("com.melteno.qolfixes", "MelteNo QoL Fixes", "1.0.3")]
    [BepInDependency("aedenthorn.CraftFromContainers", BepInDependency.DependencyFlags.SoftDependency)]
    public class MelteNoFixesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Logger.LogInfo("[MelteNoFixes] Plugin loaded, applying QoL, UI and Smelter stability patches...");
            try
            {
                // The Harmony id groups every patch this plugin applies, including the finalizers
                // attached later.
                var harmony = new Harmony("com.melteno.qolfixes");
                
                // Scans this assembly for each class marked [HarmonyPatch] and applies it; if this
                // throws, the catch below also skips the finalizer step.
                harmony.PatchAll(typeof(MelteNoFixesPlugin).Assembly);

                // Attach a safety catch to the CraftFromContainers patches if that plugin is loaded
                AttachCfcFinalizers(harmony);

                Logger.LogInfo("[MelteNoFixes] Successfully applied all stability patches!");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[MelteNoFixes] Error applying patches: {ex}");
            }
        }

        /// <summary>
        /// Finds the CraftFromContainers assembly among those already loaded and attaches
        /// CfcSafetyFinalizer to the Prefix method of each listed nested patch class. A missing
        /// assembly, missing class or missing Prefix is skipped with no log.
        /// </summary>
        private void AttachCfcFinalizers(Harmony harmony)
        {
            try
            {
                System.Reflection.Assembly cfcAssembly = null;
                // Matches on the simple assembly name, so this only succeeds when that plugin was
                // loaded before this Awake runs.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name == "CraftFromContainers")
                    {
                        cfcAssembly = asm;
                        break;
                    }
                }

                if (cfcAssembly != null)
                {
                    // The '+' separator is the CLR form for nested type names that
                    // Assembly.GetType expects.
                    string[] cfcClasses = new string[] {
                        "CraftFromContainers.BepInExPlugin+Smelter_OnAddOre_Patch",
                        "CraftFromContainers.BepInExPlugin+Smelter_OnAddFuel_Patch",
                        "CraftFromContainers.BepInExPlugin+CookingStation_OnAddFuelSwitch_Patch",
                        "CraftFromContainers.BepInExPlugin+CookingStation_FindCookableItem_Patch",
                        "CraftFromContainers.BepInExPlugin+Fireplace_Interact_Patch"
                    };

                    var finalizerMethod = AccessTools.Method(typeof(MelteNoFixesPlugin), nameof(CfcSafetyFinalizer));

                    foreach (var cls in cfcClasses)
                    {
                        // Assembly.GetType returns null for an unknown name, so classes that do
                        // not exist are skipped.
                        Type targetType = cfcAssembly.GetType(cls);
                        if (targetType != null)
                        {
                            // The finalizer is attached to the other mod's Prefix method itself,
                            // so only exceptions thrown inside that prefix are caught, not those
                            // from the game method it patches.
                            var targetMethod = AccessTools.Method(targetType, "Prefix");
                            if (targetMethod != null && finalizerMethod != null)
                            {
                                harmony.Patch(targetMethod, finalizer: new HarmonyMethod(finalizerMethod));
                                Logger.LogInfo($"[MelteNoFixes] Attached safety finalizer to {cls}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; finalizers attached before the failure stay in
                // place.
                Logger.LogWarning($"[MelteNoFixes] Note on CFC finalizer attachment: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony passes the exception thrown by the patched method in __exception, or null when
        /// it finished normally. Returning null tells Harmony to suppress it, so exceptions from
        /// the wrapped prefixes are logged and never propagated.
        /// </summary>
        public static Exception CfcSafetyFinalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Debug.LogWarning($"[MelteNoFixes] Safely caught and suppressed exception in CraftFromContainers: {__exception.Message}");
            }
            return null; 
        }
    }

    #region QoL & UI Fixes

    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    public static class Patch_Player_UpdateKnownRecipesList
    {
        public static void Prefix(Player __instance)
        {
            try
            {
                if (ObjectDB.instance != null && ObjectDB.instance.m_recipes != null)
                {
                    // Drops recipes whose item, item data or shared data is missing, the same rule
                    // CleanObjectDB applies.
                    ObjectDB.instance.m_recipes.RemoveAll((Recipe r) => r == null || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null);
                }

                if (__instance != null)
                {
                    var inventory = __instance.GetInventory();
                    if (inventory != null)
                    {
                        var tables = new List<PieceTable>();
                        // This call runs through Patch_Inventory_GetAllPieceTables, which already
                        // prunes these tables; the loop below repeats that pruning.
                        inventory.GetAllPieceTables(tables);
                        for (int i = 0; i < tables.Count; i++)
                        {
                            var pt = tables[i];
                            if (pt != null && pt.m_pieces != null)
                            {
                                // Unity's overloaded == also treats destroyed GameObjects as null,
                                // so pieces destroyed at runtime are removed too.
                                pt.m_pieces.RemoveAll((GameObject p) => p == null || p.GetComponent<Piece>() == null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error in UpdateKnownRecipesList prefix: {ex}");
            }
        }
    }

    /// <summary>
    /// The parameter types select the one UpdateAvailable overload to patch.
    /// </summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable", new Type[] { typeof(HashSet<string>), typeof(Player), typeof(bool), typeof(bool) })]
    public static class Patch_PieceTable_UpdateAvailable
    {
        public static void Prefix(PieceTable __instance)
        {
            try
            {
                if (__instance != null && __instance.m_pieces != null)
                {
                    // Removes entries that are null or lack a Piece component before the table's
                    // available pieces are rebuilt.
                    __instance.m_pieces.RemoveAll((GameObject p) => p == null || p.GetComponent<Piece>() == null);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error in PieceTable.UpdateAvailable prefix: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "GetAllPieceTables")]
    public static class Patch_Inventory_GetAllPieceTables
    {
        /// <summary>
        /// Harmony injects the original's argument by matching the parameter name, so this prunes
        /// the caller's own list after it was filled.
        /// </summary>
        public static void Postfix(List<PieceTable> tables)
        {
            try
            {
                if (tables == null) return;
                for (int i = 0; i < tables.Count; i++)
                {
                    var pt = tables[i];
                    if (pt != null && pt.m_pieces != null)
                    {
                        pt.m_pieces.RemoveAll((GameObject p) => p == null || p.GetComponent<Piece>() == null);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error in GetAllPieceTables postfix: {ex}");
            }
        }
    }

    // Filter ObjectDB recipes at its source so every recipe list built from it stays valid
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class Patch_ObjectDB_Awake
    {
        public static void Postfix(ObjectDB __instance)
        {
            CleanObjectDB(__instance);
        }

        /// <summary>
        /// Shared by the Awake and CopyOtherDB postfixes; modifies the database's recipe list in
        /// place, so removed recipes stay gone for that ObjectDB.
        /// </summary>
        public static void CleanObjectDB(ObjectDB db)
        {
            try
            {
                if (db != null && db.m_recipes != null)
                {
                    db.m_recipes.RemoveAll(
                        (Recipe r) =>
                            r == null ||
                            r.m_item == null ||
                            r.m_item.m_itemData == null ||
                            r.m_item.m_itemData.m_shared == null
                    );
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error in CleanObjectDB: {ex}");
            }
        }
    }

    /// <summary>
    /// CopyOtherDB refills the recipe list, so the same cleanup runs again afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class Patch_ObjectDB_CopyOtherDB
    {
        public static void Postfix(ObjectDB __instance)
        {
            Patch_ObjectDB_Awake.CleanObjectDB(__instance);
        }
    }

    // Final safety net in case any external mod passes a broken list to the InventoryGui
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList", new Type[] { typeof(List<Recipe>) })]
    public static class Patch_InventoryGui_UpdateRecipeList
    {
        // The list is filtered in place; the ref parameter is not reassigned, so the caller sees
        // the same, now shorter, list.
        public static void Prefix(ref List<Recipe> recipes)
        {
            try
            {
                if (recipes != null)
                {
                    recipes.RemoveAll(
                        (Recipe r) =>
                            r == null ||
                            r.m_item == null ||
                            r.m_item.m_itemData == null ||
                            r.m_item.m_itemData.m_shared == null
                    );
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error filtering recipes for UI: {ex}");
            }
        }
    }

    #endregion

    #region Smelter & Cooking Station Stability Fixes

    [HarmonyPatch(typeof(Smelter), "Awake")]
    public static class Patch_Smelter_Awake
    {
        /// <summary>
        /// Cleans conversions once when the smelter is created; the interaction prefixes below
        /// clean again in case entries break later.
        /// </summary>
        public static void Postfix(Smelter __instance)
        {
            SmelterHelper.CleanSmelter(__instance);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    public static class Patch_Smelter_OnAddOre
    {
        /// <summary>
        /// VeryHigh priority makes this prefix run before lower-priority prefixes on the same
        /// method, such as those of other mods, so they see a cleaned list and repaired drop
        /// prefabs.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        public static void Prefix(Smelter __instance, Humanoid user)
        {
            SmelterHelper.CleanSmelter(__instance);
            // Repairs the user's inventory and nearby containers, which an ore-adding prefix of
            // another mod may read from.
            SmelterHelper.PopulateDropPrefabs(user);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    public static class Patch_Smelter_OnHoverAddOre
    {
        /// <summary>
        /// Hovering calls the same cleanup as adding, so the hover text is built from the cleaned
        /// list.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        public static void Prefix(Smelter __instance, Humanoid user)
        {
            SmelterHelper.CleanSmelter(__instance);
            SmelterHelper.PopulateDropPrefabs(user);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    public static class Patch_Smelter_OnAddFuel
    {
        /// <summary>
        /// Fuel adding gets the same cleanup and prefab repair as ore adding.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        public static void Prefix(Smelter __instance, Humanoid user)
        {
            SmelterHelper.CleanSmelter(__instance);
            SmelterHelper.PopulateDropPrefabs(user);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
    public static class Patch_Smelter_OnHoverAddFuel
    {
        [HarmonyPriority(Priority.VeryHigh)]
        public static void Prefix(Smelter __instance, Humanoid user)
        {
            SmelterHelper.CleanSmelter(__instance);
            SmelterHelper.PopulateDropPrefabs(user);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    public static class Patch_CookingStation_Awake
    {
        public static void Postfix(CookingStation __instance)
        {
            SmelterHelper.CleanCookingStation(__instance);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
    public static class Patch_CookingStation_OnAddFuelSwitch
    {
        /// <summary>
        /// The station's conversion list is cleaned first, then nearby inventories are repaired as
        /// for smelters.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        public static void Prefix(CookingStation __instance, Humanoid user)
        {
            SmelterHelper.CleanCookingStation(__instance);
            SmelterHelper.PopulateDropPrefabs(user);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "FindCookableItem")]
    public static class Patch_CookingStation_FindCookableItem
    {
        [HarmonyPriority(Priority.VeryHigh)]
        public static void Prefix(CookingStation __instance, Inventory inventory)
        {
            SmelterHelper.CleanCookingStation(__instance);
            SmelterHelper.FixInventoryPrefabs(inventory);
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Interact")]
    public static class Patch_Fireplace_Interact
    {
        /// <summary>
        /// Fireplaces get only the prefab repair, since no conversion list is touched for them.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        public static void Prefix(Fireplace __instance, Humanoid user)
        {
            SmelterHelper.PopulateDropPrefabs(user);
        }
    }

    [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) })]
    public static class Patch_Inventory_Load_Prefabs1
    {
        // Repairs drop prefabs right after an inventory is deserialized from a ZPackage.
        public static void Postfix(Inventory __instance)
        {
            SmelterHelper.FixInventoryPrefabs(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage), typeof(bool) })]
    public static class Patch_Inventory_Load_Prefabs2
    {
        // The second Load overload gets the same repair, so inventories loaded through either
        // overload are covered.
        public static void Postfix(Inventory __instance)
        {
            SmelterHelper.FixInventoryPrefabs(__instance);
        }
    }

    public static class SmelterHelper
    {
        /// <summary>
        /// Removes smelter conversions whose source item, its item data or its shared data is
        /// missing.
        /// </summary>
        public static void CleanSmelter(Smelter s)
        {
            try
            {
                if (s != null && s.m_conversion != null)
                {
                    s.m_conversion.RemoveAll(
                        (Smelter.ItemConversion c) =>
                            c == null ||
                            c.m_from == null ||
                            c.m_from.m_itemData == null ||
                            c.m_from.m_itemData.m_shared == null
                    );
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error cleaning Smelter conversions: {ex}");
            }
        }
        
        /// <summary>
        /// Same pruning rule as CleanSmelter, applied to a cooking station's conversion list.
        /// </summary>
        public static void CleanCookingStation(CookingStation c)
        {
            try
            {
                if (c != null && c.m_conversion != null)
                {
                    c.m_conversion.RemoveAll(
                        (CookingStation.ItemConversion conv) =>
                            conv == null ||
                            conv.m_from == null ||
                            conv.m_from.m_itemData == null ||
                            conv.m_from.m_itemData.m_shared == null
                    );
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error cleaning CookingStation conversions: {ex}");
            }
        }

        /// <summary>
        /// Repairs the user's own inventory and every Container found within a 25-unit radius of
        /// the user's position.
        /// </summary>
        public static void PopulateDropPrefabs(Humanoid user)
        {
            try
            {
                // Without ObjectDB there is nothing to look prefabs up in, so nothing is repaired.
                if (ObjectDB.instance == null) return;
                if (user != null)
                {
                    FixInventoryPrefabs(user.GetInventory());

                    Vector3 pos = user.transform.position;
                    // A container with several colliders is returned several times; later passes
                    // change nothing because its items already have a drop prefab.
                    Collider[] hits = Physics.OverlapSphere(pos, 25f);
                    for (int i = 0; i < hits.Length; i++)
                    {
                        // GetComponentInParent checks the collider's own object first, then its
                        // ancestors, so colliders on child objects still find their Container.
                        var container = hits[i].GetComponentInParent<Container>();
                        if (container != null)
                        {
                            FixInventoryPrefabs(container.GetInventory());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MelteNoFixes] Error in PopulateDropPrefabs: {ex}");
            }
        }

        /// <summary>
        /// Sets m_dropPrefab on items that lack one, first through ObjectDB.GetItemPrefab, then by
        /// matching shared names. Unlike the other helpers it has no try block, so an exception
        /// reaches its caller.
        /// </summary>
        public static void FixInventoryPrefabs(Inventory inv)
        {
            if (inv == null || ObjectDB.instance == null) return;

            var items = inv.GetAllItems();
            if (items == null) return;

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Only items with no drop prefab and with shared data are touched; items that
                // already have one are left as they are.
                if (item != null && item.m_dropPrefab == null && item.m_shared != null)
                {
                    // Try the vanilla prefab lookup by shared data
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
                    // The fallback runs only when the direct lookup failed and the item has a
                    // non-empty name.
                    if (prefab == null && ObjectDB.instance.m_items != null && !string.IsNullOrEmpty(item.m_shared.m_name))
                    {
                        // Fallback: search inside ObjectDB for items whose m_itemData.m_shared.m_name matches
                        for (int p = 0; p < ObjectDB.instance.m_items.Count; p++)
                        {
                            var gObj = ObjectDB.instance.m_items[p];
                            if (gObj != null)
                            {
                                var idrop = gObj.GetComponent<ItemDrop>();
                                if (idrop != null && idrop.m_itemData != null && idrop.m_itemData.m_shared != null)
                                {
                                    // Names are compared exactly, and the first ObjectDB entry
                                    // with a matching name wins.
                                    if (idrop.m_itemData.m_shared.m_name == item.m_shared.m_name)
                                    {
                                        prefab = gObj;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // An item with no match keeps a null drop prefab and is tried again on the
                    // next call.
                    if (prefab != null)
                    {
                        item.m_dropPrefab = prefab;
                    }
                }
            }
        }
    }
    #endregion
}
