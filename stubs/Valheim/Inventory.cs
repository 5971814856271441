// Stand-in for the game's inventory, containers and container screen, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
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
        foreach (ItemData item in m_inventory) weight += item.GetWeight();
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
        bool first = true;
        while (left > 0)
        {
            ItemData part = first ? item : item.Clone();
            first = false;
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

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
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

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            Dictionary<string, string> data = new();
            for (int n = pkg.ReadInt(); n > 0; n--) data[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public bool m_inUse;
    public bool m_loading;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        string saved = m_nview.GetZDO().GetString("items");
        if (string.IsNullOrEmpty(saved)) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(saved));
        m_loading = false;
    }

    public void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZPackage pkg = new();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null || character != Player.m_localPlayer) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
    public string GetHoverText() => m_name + "\n[$KEY_Use] Open";
    public string GetHoverName() => m_name;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public bool m_visible;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        container?.SetInUse(true);
        m_visible = true;
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }
}
