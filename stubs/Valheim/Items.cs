// Stand-in for the game's item database and items, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<TerrainOp> m_terrainOps = new();
    [NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        m_terrainOps = other.m_terrainOps;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.GetValueOrDefault(name.GetStableHashCode());
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour, Interactable
{
    public static List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    public ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, Consumable, TwoHandedWeapon, Shoulder, Tool, Fish }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public string m_ammoType = "";
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new());
            return copy;
        }

        /// <summary>
        /// Builds only the name, the description and the weight times the stack (at least one), so
        /// weight 2.5 with stack 4 reads "Weight: 10.0". qualityLevel, crafting, worldLevel and
        /// appending are ignored. The game's tooltip also lists values such as durability, damage
        /// and food stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel,
            int stackOverride, bool appending)
        {
            SharedData shared = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            return $"{shared.m_name}\n{shared.m_description}\nWeight: {shared.m_weight * Math.Max(1, stack):0.0}";
        }
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData ?? new());
        // A prefab that names itself as its drop prefab wakes pointing at its own copy.
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
        Load();
    }

    public void OnDestroy() => s_instances.Remove(this);

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    public void Save()
    {
        if (m_nview.Owned()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (!m_nview.Valid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
        int count = zdo.GetInt("dataCount", -1);
        if (count < 0) return;
        m_itemData.m_customData.Clear();
        for (int i = 0; i < count; i++) m_itemData.m_customData[zdo.GetString("data" + i)] = zdo.GetString("data_" + i);
    }

    public void RequestOwn()
    {
        if (m_nview.Valid()) m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set("data" + i, pair.Key);
            zdo.Set("data_" + i++, pair.Value);
        }
    }

    public static void OnCreateNew(ItemDrop item, bool worldLevelBased) => item.Save();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // Picking up puts the item into the user's inventory and removes it from the world.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.Valid()) return false;
        Load();
        if (!user.GetInventory().AddItem(m_itemData.Clone())) return false;
        m_nview.Destroy();
        return true;
    }
}
