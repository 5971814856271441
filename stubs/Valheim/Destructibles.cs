// Stand-in for the game's breakable rocks, trees, logs and pieces and their drops, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new();
        foreach (ItemData item in GetDropListItems())
            for (int i = 0; i < item.m_stack; i++) list.Add(item.m_dropPrefab);
        return list;
    }

    public List<ItemData> GetDropListItems()
    {
        List<ItemData> result = new();
        if (IsEmpty() || UnityEngine.Random.value > m_dropChance) return result;
        List<DropData> pool = new(m_drops);
        int picks = m_oneOfEach ? pool.Count : UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks && pool.Count > 0; i++)
        {
            DropData drop = m_oneOfEach ? pool[i] : Pick(pool);
            ItemDrop prefab = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (prefab == null) continue;
            int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            if (!drop.m_dontScale && Game.instance != null) stack = Game.instance.ScaleDrops(drop.m_item, stack);
            if (stack <= 0) continue;
            ItemData item = prefab.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = stack;
            result.Add(item);
        }
        return result;
    }

    static DropData Pick(List<DropData> pool)
    {
        float total = 0f;
        foreach (DropData drop in pool) total += drop.m_weight;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (DropData drop in pool)
            if ((roll -= drop.m_weight) <= 0f) return drop;
        return pool[pool.Count - 1];
    }

    /// <summary>Spawns this table's drops around position as item drops.</summary>
    public void DropAround(Vector3 position)
    {
        foreach (ItemData item in GetDropListItems())
        {
            Vector2 spread = UnityEngine.Random.insideUnitCircle * 0.5f;
            ItemDrop.DropItem(item, item.m_stack, position + new Vector3(spread.x, 0.5f, spread.y), Quaternion.identity);
        }
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();

    public void OnDestroyed() => m_dropWhenDestroyed.DropAround(transform.position);
}

public class Destructible : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public bool m_destroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier) return;
        float damage = hit.m_damage.GetTotalDamage() +
            (m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.m_pickaxe);
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health) - damage;
        zdo.Set("health", health);
        if (health > 0f) return;
        m_destroyed = true;
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new();

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health) - hit.m_damage.m_pickaxe - hit.m_damage.GetTotalDamage();
        zdo.Set("health", health);
        if (health > 0f) return;
        m_dropItems.DropAround(hit.m_point == Vector3.zero ? transform.position : hit.m_point);
        m_nview.Destroy();
    }
}

public class MineRock5 : MineRock
{
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_logPrefab;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health) - hit.m_damage.m_chop - hit.m_damage.GetTotalDamage();
        zdo.Set("health", health);
        if (health > 0f) return;
        m_dropWhenDestroyed.DropAround(transform.position);
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}

public class TreeLog : TreeBase
{
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 100f;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health) - hit.m_damage.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        zdo.Set("health", health);
        if (health <= 0f) m_nview.Destroy();
    }
}
