// Working replacement of the storage mod's parts that the plug-in calls: the crafting context, the
// container search, the chest radius setting and the per-frame chest count cache.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SmartCraftStorage.CraftingChestAccess
{
    public static class InventoryChestPatches
    {
        // The source is the station the local player crafts at, else the player in placement mode.
        public static bool IsCraftingOrBuildingContext(Inventory inventory, out Component source)
        {
            Player player = Player.m_localPlayer;
            source = player?.GetInventory() != inventory ? null
                : (Component)player.GetCurrentCraftingStation() ?? (player.InPlacementMode() ? player : null);
            return source != null;
        }
    }

    public static class NearbyContainers
    {
        public static IEnumerable<Container> Find(Vector3 centre, float radius, Component source) =>
            Object.FindObjectsOfType<Container>().Where(c => Vector3.Distance(centre, c.transform.position) <= radius);
    }
}

namespace SmartCraftStorage.Config
{
    public static class ModConfig
    {
        public static readonly ConfigEntry<float> CraftingChestRadius =
            new ConfigFile(Path.Combine(Paths.ConfigPath, "com.zellds.smartcraftstorage.cfg")).Bind("General", "Crafting Chest Radius", 20f, "");
    }
}

namespace SmartCraftStorage.Shared
{
    public static class UnlockedInventory
    {
        public static int CountItems(Inventory inventory, string name, int quality, bool matchWorldLevel) =>
            inventory.CountItems(name, quality, matchWorldLevel);
    }

    // An entry holds only in the frame in which it was stored.
    public static class ChestCountCache
    {
        private static readonly Dictionary<(string, int, bool), (int Frame, int Total)> Entries = new();

        public static bool TryGet(string name, int quality, bool mergeBags, out int total)
        {
            bool hit = Entries.TryGetValue((name, quality, mergeBags), out var entry) && entry.Frame == Time.frameCount;
            total = entry.Total;
            return hit;
        }

        public static void Store(string name, int quality, bool mergeBags, int total) =>
            Entries[(name, quality, mergeBags)] = (Time.frameCount, total);
    }
}
