// Stand-in for the game's classes that the plug-in reflects on, which these machines don't have:
// the local player, the inventory grid and an item, with only the members that it reads.
using System.Collections.Generic;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Inventory m_inventory = new();

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    // The items by their grid cell (x, y).
    public Dictionary<(int x, int y), ItemDrop.ItemData> m_items = new();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_items.TryGetValue((x, y), out var item) ? item : null;
}

public class ItemDrop
{
    public class ItemData
    {
        public bool m_equipped;
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name;
        }
    }
}
