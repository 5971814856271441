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

    public bool IsEmpty() => m_drops.Count == 0;

    // One of the drops, picked by weight, in a stack of m_stackMin..m_stackMax.
    public List<ItemData> GetDropListItems()
    {
        List<ItemData> result = new();
        if (IsEmpty()) return result;
        float roll = 0f;
        foreach (DropData each in m_drops) roll += each.m_weight;
        roll = UnityEngine.Random.Range(0f, roll);
        int picked = m_drops.FindIndex(each => (roll -= each.m_weight) <= 0f);
        DropData drop = m_drops[picked < 0 ? m_drops.Count - 1 : picked];
        ItemDrop prefab = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
        if (prefab == null) return result;
        int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
        if (!drop.m_dontScale && Game.instance != null) stack = Game.instance.ScaleDrops(drop.m_item, stack);
        if (stack <= 0) return result;
        ItemData item = prefab.m_itemData.Clone();
        item.m_dropPrefab = drop.m_item;
        item.m_stack = stack;
        result.Add(item);
        return result;
    }

    // Spawns the drops around position as item drops.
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
}

public class Destructible : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    public GameObject m_spawnWhenDestroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.Valid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_nview != null) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit) => Hurt(this, m_health,
        hit.m_damage.GetTotalDamage() + (m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.m_pickaxe), () =>
        {
            GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed.DropAround(transform.position);
            if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        });

    // The breakables keep their health in their record; the owner takes the damage off it and, when
    // none is left, runs broken and removes the object.
    internal static void Hurt(Component part, float health, float damage, Action broken)
    {
        ZNetView nview = part.GetComponent<ZNetView>();
        if (!nview.Owned()) return;
        ZDO zdo = nview.GetZDO();
        zdo.Set("health", health = zdo.GetFloat("health", health) - damage);
        if (health > 0f) return;
        broken();
        nview.Destroy();
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DropTable m_dropItems = new();

    public void Damage(HitData hit) => Destructible.Hurt(this, m_health, hit.m_damage.m_pickaxe + hit.m_damage.GetTotalDamage(),
        () => m_dropItems.DropAround(hit.m_point == Vector3.zero ? transform.position : hit.m_point));
}

/// <summary>
/// The whole rock shares one health value here. The game's MineRock5 keeps a separate health for
/// each of its areas.
/// </summary>
public class MineRock5 : MineRock { }

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_logPrefab;

    public void Damage(HitData hit) => Destructible.Hurt(this, m_health, hit.m_damage.m_chop + hit.m_damage.GetTotalDamage(), () =>
    {
        m_dropWhenDestroyed.DropAround(transform.position);
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position, transform.rotation);
    });
}

public class TreeLog : TreeBase { }

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    /// <summary>
    /// Nothing drops and no structural support is computed here. The game's building pieces check
    /// support and give back their resources when destroyed.
    /// </summary>
    public void Damage(HitData hit) =>
        Destructible.Hurt(this, m_health, hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe, () => { });
}
