// Stand-in for the game's inventory, containers and container screen, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemData> m_inventory = new();
    public Action m_onChanged;

    /// <summary>
    /// The name and background arguments are dropped here, where the game's inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemData item) => m_inventory.Contains(item);

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemData item in m_inventory) weight += item.m_shared.m_weight * item.m_stack;
        return weight;
    }

    static bool SameKind(ItemData a, ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    public bool CanAddItem(ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemData held in m_inventory)
            if (SameKind(held, item)) room += Mathf.Max(0, max - held.m_stack);
        return stack <= room;
    }

    // Tops up the stacks of the same kind first, then fills empty slots.
    public bool AddItem(ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack, max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemData held in m_inventory)
        {
            if (left == 0) break;
            if (held == item || !SameKind(held, item) || held.m_stack >= max) continue;
            int moved = Mathf.Min(left, max - held.m_stack);
            held.m_stack += moved;
            left -= moved;
        }
        for (ItemData part = item; left > 0; part = item.Clone())
        {
            part.m_stack = Mathf.Min(left, max);
            left -= part.m_stack;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public ItemData AddItem(GameObject prefab, int amount)
    {
        ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(item => item.m_gridPos.x == x && item.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        if (amount >= item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    public ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.Find(item => (isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name
            : item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality));

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>
    /// This layout writes no version number and no durability, variant or crafter fields. The
    /// game's inventory format starts with a version and carries those fields, so the two layouts
    /// differ.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Items whose prefab ObjectDB doesn't know are dropped.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemData item = prefab == null ? new ItemData() : prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_customData = new();
            for (int n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
        Changed();
    }
}

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Inventory m_inventory;
    public ZNetView m_nview;

    // The contents are kept in the record, read when it wakes and written on every change.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        string saved = m_nview.Valid() ? m_nview.GetZDO().GetString("items") : "";
        if (saved != "") m_inventory.Load(new ZPackage(saved));
        m_inventory.m_onChanged = Save;
    }

    void Save()
    {
        if (!m_nview.Owned()) return;
        ZPackage pkg = new();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == this;

    /// <summary>
    /// Opens for the local player with no privacy or ward check. The game's containers can refuse a
    /// private chest or one inside another player's ward.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null || character != Player.m_localPlayer) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public bool m_visible;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }
}
