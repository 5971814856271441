// Stand-in for the game's pickables and growing plants, written from the mod's calls.
using UnityEngine;

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public bool m_spawnOffsetLocalTransform;
    public bool m_pickEffectAtSpawnPoint;
    public EffectList m_pickEffector = new();
    public int m_enabled = 1;
    public bool m_picked;
    public ZNetView m_nview;

    public int GetEnabled => m_enabled;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.Valid()) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register("RPC_Pick", RPC_Pick);
        SetPicked(m_nview.GetZDO().GetBool("picked"));
    }

    // The owner lets a picked plant grow back after m_respawnTimeMinutes.
    public void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || !m_nview.Owned()) return;
        // Reads picked_time as milliseconds of stub time, the way RPC_SetPicked writes it. The
        // game stores DateTime ticks of its network time under that key instead.
        double pickedAt = m_nview.GetZDO().GetLong("picked_time") * 0.001;
        if (ZNet.instance.GetTimeSeconds() - pickedAt > m_respawnTimeMinutes * 60f)
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked && m_enabled == 1 && m_itemPrefab != null;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked() || !m_nview.Valid()) return false;
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }

    public void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || !CanBePicked()) return;
        Vector3 spawn = transform.position + (m_spawnOffsetLocalTransform ? transform.up : Vector3.up) * m_spawnOffset;
        m_pickEffector.Create(m_pickEffectAtSpawnPoint ? spawn : transform.position, Quaternion.identity);
        int amount = m_dontScale || Game.instance == null ? m_amount
            : Mathf.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount));
        ItemDrop.ItemData item = m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = m_itemPrefab;
        ItemDrop.DropItem(item, amount, spawn, Quaternion.identity);
        m_extraDrops.DropAround(spawn - Vector3.up * 0.5f);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("picked", picked);
        if (picked) m_nview.GetZDO().Set("picked_time", (long)(ZNet.instance.GetTimeSeconds() * 1000d));
        // Nothing grows back and nothing stays to be seen: the picked plant is gone.
        if (picked && m_respawnTimeMinutes <= 0f && m_hideWhenPicked == null) m_nview.Destroy();
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
}

public class Plant : MonoBehaviour
{
    /// <summary>
    /// Unlike the game's Plant, this has no NoSun, TooHot or TooCold status. ComputeStatus never
    /// checks for a roof, so a covered plant still counts as healthy here.
    /// </summary>
    public enum Status { Healthy, NoSpace, NotCultivated, WrongBiome }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 20f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public float m_attachDistance;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome;
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    public ZNetView m_nview;
    public Status m_status;
    public float m_nextCheck;
    static readonly Collider[] s_space = new Collider[32];

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Stores milliseconds of stub time plus one, so a plant set at time zero still differs
        // from the unset value 0L. The game stores DateTime ticks of network time in plantTime.
        if (m_nview.Owned() && m_nview.GetZDO().GetLong("plantTime") == 0L)
            m_nview.GetZDO().Set("plantTime", (long)(ZNet.instance.GetTimeSeconds() * 1000d) + 1L);
    }

    // Every 2 s: shows whether it can grow; the owner removes it if it can't and may not wait, or
    // grows it once its grow time (m_growTime..m_growTimeMax, fixed per record) has passed.
    public void Update()
    {
        if (Time.time < m_nextCheck || !m_nview.Valid()) return;
        m_nextCheck = Time.time + 2f;
        m_status = ComputeStatus();
        bool healthy = m_status == Status.Healthy;
        if (m_healthy != null) m_healthy.SetActive(healthy);
        if (m_unhealthy != null) m_unhealthy.SetActive(!healthy);
        if (!m_nview.IsOwner()) return;
        if (!healthy)
        {
            if (m_destroyIfCantGrow) m_nview.Destroy();
            return;
        }
        double planted = m_nview.GetZDO().GetLong("plantTime") * 0.001;
        float growTime = Mathf.Lerp(m_growTime, m_growTimeMax, (float)new System.Random(m_nview.GetZDO().m_uid.GetHashCode()).NextDouble());
        if (ZNet.instance.GetTimeSeconds() - planted >= growTime) Grow();
    }

    // This world has only Meadows and Black Forest, neither too hot nor too cold.
    public Status ComputeStatus()
    {
        Vector3 position = transform.position;
        Heightmap map = Heightmap.FindHeightmap(position);
        if (map == null || (map.GetBiome(position) & m_biome) == 0) return Status.WrongBiome;
        if (m_needCultivatedGround && !map.IsCultivated(position)) return Status.NotCultivated;
        int count = Physics.OverlapSphereNonAlloc(position, m_growRadius, s_space,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (s_space[i].GetComponentInParent<Plant>() != this) return Status.NoSpace;
        return Status.Healthy;
    }

    public void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        grown.transform.localScale = Vector3.one * Random.Range(m_minScale, m_maxScale);
        m_nview.Destroy();
    }
}
