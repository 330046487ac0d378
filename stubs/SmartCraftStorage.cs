// Working replacement of the storage mod's parts that the plug-in calls.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SmartCraftStorage.CraftingChestAccess
{
    public static class InventoryChestPatches
    {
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
            UnityEngine.Object.FindObjectsOfType<Container>().Where(c => Vector3.Distance(centre, c.transform.position) <= radius);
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
