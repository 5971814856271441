// Stand-in for the game's water, ships, fish and spawning, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType { Water }

/// <summary>Liquid sampling: a point inside a water volume's box reads that volume's surface, any
/// other point reads -10000.</summary>
public static class Floating
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        WaterVolume volume = null;
        return GetWaterLevel(p, ref volume);
    }
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null || !previousAndOut.IsInside(p)) previousAndOut = WaterVolume.Instances.Find(volume => volume.IsInside(p));
        return previousAndOut != null ? previousAndOut.transform.position.y : -10000f;
    }
}

/// <summary>Calm water: the surface is the height of the volume's object, the box of its collider
/// is where the water is found.</summary>
public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new();

    public void Awake() => Instances.Add(this);
    public void OnDestroy() => Instances.Remove(this);
    public bool IsInside(Vector3 point) => GetComponent<BoxCollider>() is BoxCollider box && box.bounds.Contains(point);
}

/// <summary>A rowed or sailed hull. CustomFixedUpdate samples the water at five float points (the
/// centre and the ends and sides of m_floatCollider's box, at the hull's height), springs the body
/// toward the mean level found or lets it fall to the ground when none is found, and drives it
/// along its heading by the speed order against a quadratic drag (top speed sqrt(force / damping)),
/// then moves the body by its velocity (there is no physics engine to do it).</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public Speed m_speed;
    public bool m_hasSail = true;
    public float m_sailForceFactor = 0.5f;
    public float m_backwardForce = 0.5f;
    public float m_dampingForward = 0.05f;
    public float m_dampingSideway = 1f;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public WaterVolume m_previousCenter, m_previousLeft, m_previousRight, m_previousForward, m_previousBack;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (!m_nview.IsValid()) return;
        m_nview.Register("Forward", RPC_Forward);
        m_nview.Register("Backward", RPC_Backward);
    }
    public void Forward() => m_nview.InvokeRPC("Forward");
    public void Backward() => m_nview.InvokeRPC("Backward");
    public void RPC_Forward(long sender)
    {
        m_speed = m_speed switch { Speed.Back => Speed.Stop, Speed.Stop => Speed.Slow, Speed.Slow => Speed.Half, _ => Speed.Full };
    }
    public void RPC_Backward(long sender)
    {
        m_speed = m_speed switch { Speed.Full => Speed.Half, Speed.Half => Speed.Slow, Speed.Slow => Speed.Stop, _ => Speed.Back };
    }
    public Speed GetSpeedSetting() => m_speed;

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.Owned()) return;
        Vector3 center = m_body.position;
        Vector3 half = m_floatCollider != null ? m_floatCollider.size * 0.5f : new Vector3(1f, 0f, 2.5f);
        Vector3 side = transform.right * half.x, ahead = transform.forward * half.z;
        float[] levels =
        {
            Floating.GetWaterLevel(center, ref m_previousCenter),
            Floating.GetWaterLevel(center - side, ref m_previousLeft),
            Floating.GetWaterLevel(center + side, ref m_previousRight),
            Floating.GetWaterLevel(center + ahead, ref m_previousForward),
            Floating.GetWaterLevel(center - ahead, ref m_previousBack),
        };
        float sum = 0f;
        int found = 0;
        foreach (float level in levels)
            if (level > -1000f) { sum += level; found++; }

        Vector3 velocity = m_body.linearVelocity;
        Vector3 heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        Vector3 across = Vector3.Cross(Vector3.up, heading);
        float forward = Vector3.Dot(velocity, heading), sideways = Vector3.Dot(velocity, across);
        if (found > 0)
        {
            velocity.y += (8f * (sum / found - center.y) - 3f * velocity.y) * fixedDeltaTime;
            float force = m_speed switch
            {
                Speed.Back => -m_backwardForce,
                Speed.Slow => m_backwardForce,
                Speed.Half => m_hasSail ? m_sailForceFactor * 0.5f : 0f,
                Speed.Full => m_hasSail ? m_sailForceFactor : 0f,
                _ => 0f,
            };
            forward += (force - m_dampingForward * forward * Mathf.Abs(forward)) * fixedDeltaTime;
            sideways -= m_dampingSideway * sideways * Mathf.Abs(sideways) * fixedDeltaTime;
        }
        else velocity.y -= 9.81f * fixedDeltaTime;
        velocity = heading * forward + across * sideways + Vector3.up * velocity.y;
        Vector3 moved = center + velocity * fixedDeltaTime;
        // Run aground, the hull stops on the ground.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(moved, out float ground) && moved.y < ground)
        {
            moved.y = ground;
            velocity = Vector3.zero;
        }
        m_body.linearVelocity = velocity;
        m_body.position = moved;
    }
}

/// <summary>The ship's steering place: using it takes the helm, using it again lets go.</summary>
public class ShipControlls : MonoBehaviour, Interactable
{
    public string m_hoverText = "";
    [NonSerialized] public Humanoid m_user;

    public bool HaveValidUser() => m_user != null;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_user == character) m_user = null;
        else if (m_user == null) m_user = character;
        else return false;
        return true;
    }
}

public interface IMonoUpdater { }

public class FishingFloat : MonoBehaviour { }

/// <summary>A fish: its owner swims it toward a waypoint, picked again when the swim timer runs out,
/// within m_swimRange of where it was spawned and where the water is at least m_minDepth deep.</summary>
public class Fish : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new();
    public float m_speed = 1.2f;
    public float m_swimRange = 12f;
    public float m_minDepth = 1f;
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public ItemDrop m_itemDrop;
    [NonSerialized] public Vector3 m_spawnPoint, m_waypoint;
    [NonSerialized] public bool m_haveWaypoint;
    [NonSerialized] public float m_swimTimer;
    [NonSerialized] public FishingFloat m_waypointFF, m_fishingFloat;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemDrop = GetComponent<ItemDrop>();
        m_spawnPoint = transform.position;
        Instances.Add(this);
    }
    public void OnDestroy() => Instances.Remove(this);
    public void Update()
    {
        if (!m_nview.Owned() || IsOutOfWater()) return;
        m_swimTimer -= Time.deltaTime;
        if (m_swimTimer <= 0f) RandomizeWaypoint();
        if (!m_haveWaypoint) return;
        Vector3 to = m_waypoint - transform.position;
        if (new Vector2(to.x, to.z).sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
        transform.position = Vector3.MoveTowards(transform.position, m_waypoint, m_speed * Time.deltaTime);
    }

    public bool RandomizeWaypoint()
    {
        m_swimTimer = UnityEngine.Random.Range(2f, 5f);
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_swimRange;
            Vector3 point = new(m_spawnPoint.x + offset.x, transform.position.y, m_spawnPoint.z + offset.y);
            float surface = Floating.GetLiquidLevel(point);
            if (surface < -1000f || !ZoneSystem.instance.GetGroundHeight(point, out float ground) || surface - ground < m_minDepth) continue;
            point.y = UnityEngine.Random.Range(ground + 0.3f, surface - 0.3f);
            m_waypoint = point;
            m_haveWaypoint = true;
            return true;
        }
        m_haveWaypoint = false;
        return false;
    }

    public bool IsHooked() => m_fishingFloat != null;
    public bool IsOutOfWater() => transform.position.y > Floating.GetLiquidLevel(transform.position);
    public ZDOID GetZDOID() => m_nview.Valid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>Puts the fish's own item (or its pickup item) into the character's inventory and
    /// removes the fish.</summary>
    public bool Pickup(Humanoid character)
    {
        ItemDrop source = m_itemDrop != null ? m_itemDrop : m_pickupItem != null ? m_pickupItem.GetComponent<ItemDrop>() : null;
        if (source == null) return false;
        ItemDrop.ItemData item = source.m_itemData.Clone();
        if (m_itemDrop == null) item.m_stack = m_pickupItemStackSize;
        if (!character.GetInventory().AddItem(item)) return false;
        m_nview.Destroy();
        return true;
    }
}

/// <summary>One zone's spawner: every m_spawnInterval seconds each entry below its cap in the zone
/// (the 64 m tile around this object) is spawned at a random point no higher than m_maxAltitude;
/// below the water level the point is half-way down to the ground.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxSpawned = 1;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_maxAltitude = 1000f;
    }

    const float ZoneHalf = 32f;
    public List<SpawnSystemList> m_spawnLists = new();
    public float m_spawnInterval = 10f;
    [NonSerialized] public float m_nextSpawn;

    public void Awake() { } // nothing to set up; the mod patches it
    public void Update()
    {
        if (Time.time < m_nextSpawn) return;
        m_nextSpawn = Time.time + m_spawnInterval;
        UpdateSpawning();
    }
    public void UpdateSpawning()
    {
        foreach (SpawnSystemList list in m_spawnLists)
            foreach (SpawnData critter in list.m_spawners)
                if (critter.m_prefab != null && CountInZone(critter.m_prefab) < critter.m_maxSpawned &&
                    FindSpawnPoint(critter, out Vector3 point))
                    Spawn(critter, point, false);
    }
    public int CountInZone(GameObject prefab)
    {
        int hash = prefab.name.GetStableHashCode(), count = 0;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            if (zdo.GetPrefab() == hash && InZone(zdo.GetPosition())) count++;
        return count;
    }
    bool InZone(Vector3 point) => Mathf.Abs(point.x - transform.position.x) <= ZoneHalf && Mathf.Abs(point.z - transform.position.z) <= ZoneHalf;
    public bool FindSpawnPoint(SpawnData critter, out Vector3 point)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            point = transform.position + new Vector3(UnityEngine.Random.Range(-ZoneHalf, ZoneHalf), 0f, UnityEngine.Random.Range(-ZoneHalf, ZoneHalf));
            if (!ZoneSystem.instance.GetGroundHeight(point, out float ground)) continue;
            float water = ZoneSystem.instance.m_waterLevel, altitude = ground - water;
            if (altitude > critter.m_maxAltitude) continue;
            point.y = altitude < 0f ? (ground + water) * 0.5f : ground;
            return true;
        }
        point = default;
        return false;
    }
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        int count = UnityEngine.Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1);
        for (int i = 0; i < count; i++)
        {
            Vector2 offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 3f;
            Instantiate(critter.m_prefab, spawnPoint + new Vector3(offset.x, 0f, offset.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}
