// Stand-in for the CraftFromContainers mod: its prefixes read the items that they would take
// from the user and the containers near the user by their drop prefab's name, so an item whose
// drop prefab is missing makes them throw. Not the mod itself.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainers
{
    [BepInPlugin("aedenthorn.CraftFromContainers", "Craft From Containers", "1.0.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("aedenthorn.CraftFromContainers").PatchAll(typeof(BepInExPlugin).Assembly);
        }

        // Reads each item by its drop prefab's name, as the mod does before it takes one.
        private static void ItemNames(Inventory inventory)
        {
            foreach (var item in inventory.GetAllItems()) _ = item.m_dropPrefab.name;
        }

        private static void NearbyItemNames(Humanoid user)
        {
            ItemNames(user.GetInventory());
            foreach (var collider in Physics.OverlapSphere(user.transform.position, 20f))
            {
                var container = collider.GetComponentInParent<Container>();
                if (container != null) ItemNames(container.GetInventory());
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        static class Smelter_OnAddOre_Patch
        {
            static void Prefix(Humanoid user) => NearbyItemNames(user);
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        static class Smelter_OnAddFuel_Patch
        {
            static void Prefix(Humanoid user) => NearbyItemNames(user);
        }

        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        static class CookingStation_OnAddFuelSwitch_Patch
        {
            static void Prefix(Humanoid user) => NearbyItemNames(user);
        }

        [HarmonyPatch(typeof(CookingStation), "FindCookableItem")]
        static class CookingStation_FindCookableItem_Patch
        {
            static void Prefix(Inventory inventory) => ItemNames(inventory);
        }

        [HarmonyPatch(typeof(Fireplace), "Interact")]
        static class Fireplace_Interact_Patch
        {
            static void Prefix(Humanoid user) => NearbyItemNames(user);
        }
    }
}
