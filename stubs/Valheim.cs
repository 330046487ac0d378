// Game stand-in: inventory, player, crafting station, container and message HUD, over fields the host sets.
using UnityEngine;

public class Inventory
{
    private readonly List<(string Name, int Quality, int[] Amount)> _stacks = new();

    public void AddItem(string name, int stack, int quality) => _stacks.Add((name, quality, [stack]));

    private int[][] Matching(string name, int quality) =>
        _stacks.Where(s => s.Name == name && (quality == -1 || s.Quality == quality)).Select(s => s.Amount).ToArray();

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Matching(name, quality).Sum(a => a[0]);

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    /// <summary>
    /// The world-level flags are ignored here, whereas Valheim also matches an item's world level.
    /// Emptied stacks stay in the list instead of being removed.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (int[] stack in Matching(name, itemQuality))
        {
            int taken = Math.Min(amount, stack[0]);
            stack[0] -= taken;
            amount -= taken;
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Inventory m_inventory = new();
    public CraftingStation m_currentStation;
    public bool m_placementMode;

    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool InPlacementMode() => m_placementMode;
}

public class CraftingStation : MonoBehaviour;

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new();
    public Inventory GetInventory() => m_inventory;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => Console.WriteLine("[" + type + "] " + text);
}
