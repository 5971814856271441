// Stand-in for the game's item database and items, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Text;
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

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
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
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object other) => other is Vector2i v && v == this;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    public ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            Hidden, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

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
            public float m_maxDurability = 100f;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public string m_ammoType = "";
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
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

        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow
            or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.TwoHandedWeapon
            or ItemType.Torch or ItemType.Shoulder or ItemType.Utility or ItemType.Tool or ItemType.Attach_Atgeir
            or ItemType.TwoHandedWeaponLeft or ItemType.Trinket or ItemType.Ammo;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow
            or ItemType.TwoHandedWeapon or ItemType.Torch or ItemType.Tool or ItemType.Attach_Atgeir
            or ItemType.TwoHandedWeaponLeft;

        public float GetWeight() => m_shared.m_weight * m_stack;

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel,
            int stackOverride, bool appending)
        {
            SharedData shared = item.m_shared;
            StringBuilder text = new();
            text.Append(shared.m_name).Append('\n').Append(shared.m_description);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.Append($"\nWeight: {shared.m_weight * Math.Max(1, stack):0.0}");
            if (shared.m_maxQuality > 1) text.Append($"\nQuality: {qualityLevel}");
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
                text.Append($"\nHealth: {shared.m_food:0}\nStamina: {shared.m_foodStamina:0}")
                    .Append(shared.m_foodEitr > 0f ? $"\nEitr: {shared.m_foodEitr:0}" : "")
                    .Append($"\nDuration: {shared.m_foodBurnTime / 60f:0}m\nHealing: {shared.m_foodRegen:0} hp/tick");
            return text.ToString();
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
        if (m_nview != null && m_nview.IsValid()) Load();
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
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("durability", item.m_durability);
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set("data" + i, pair.Key);
            zdo.Set("data_" + i++, pair.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        int count = zdo.GetInt("dataCount", -1);
        if (count < 0) return;
        item.m_customData.Clear();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data" + i)] = zdo.GetString("data_" + i);
    }

    public static void OnCreateNew(ItemDrop item, bool worldLevelBased) => item.Save();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public bool Pickup(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        Load();
        if (!character.GetInventory().AddItem(m_itemData.Clone())) return false;
        m_nview.Destroy();
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);
    public bool UseItem(Humanoid user, ItemData item) => false;
    public string GetHoverText() => $"{GetHoverName()}{(m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")}\n[$KEY_Use] Pick up";
    public string GetHoverName() => m_itemData.m_shared.m_name;
}
