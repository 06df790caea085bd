// Stand-in for the CraftFromContainers mod: its prefixes read the items that they would take
// from the user and the containers near the user by their drop prefab's name, so an item whose
// drop prefab is missing makes them throw. Not the mod itself.
using System.Collections.Generic;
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

        private static List<string> ItemNames(Inventory inventory)
        {
            var names = new List<string>();
            foreach (var item in inventory.GetAllItems()) names.Add(item.m_dropPrefab.name);
            return names;
        }

        private static List<string> NearbyItemNames(Humanoid user)
        {
            var names = ItemNames(user.GetInventory());
            foreach (var collider in Physics.OverlapSphere(user.transform.position, 20f))
            {
                var container = collider.GetComponentInParent<Container>();
                if (container != null) names.AddRange(ItemNames(container.GetInventory()));
            }
            return names;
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
