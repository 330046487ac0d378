// Working replacement of the UI mod's stock calls: alone, it knows only the player's own inventory.
using System.Runtime.CompilerServices;

namespace SeneaLUI.Core
{
    public static class Stock
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Count(Player p, string name, int quality) => Own(p.GetInventory(), name, quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int FromChests(Player p, string name) => 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Have(Player p, string name) => p.GetInventory().HaveItem(name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Remove(Player p, string name, int amount, int quality) => p.GetInventory().RemoveItem(name, amount, quality);

        public static int Own(Inventory inventory, string name, int quality) => inventory.CountItems(name, quality);
    }
}
