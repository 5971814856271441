// Stand-in for the game's characters, the player, hits and skills, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using ItemType = ItemDrop.ItemData.ItemType;

// The game's hover and use prompts reach pieces through these.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public enum DestructibleType { Default, Tree }

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { Pickaxes, WoodCutting }
}

public class HitData
{
    public enum HitType { EnemyHit, PlayerHit }

    public struct DamageTypes
    {
        public float m_damage, m_pierce, m_chop, m_pickaxe;

        public float GetTotalDamage() => m_damage + m_pierce;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public int m_toolTier;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
}

[Serializable]
public class Attack { }

public class WeaponLoadState : MonoBehaviour { }

public class SEMan
{
    public Character m_character;

    // No status effect of the stock game changes these costs here; they stay at least zero.
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse = Mathf.Max(0f, staminaUse);
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) => drain = Mathf.Max(0f, drain);
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public SEMan m_seman;
    public Rigidbody m_body;
    public Vector3 m_moveDir;
    public float m_health = 25f;
    public bool m_blocking;

    public ZDOID GetZDOID() => m_nview.Valid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview.Owned();
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => transform.forward;
    public bool IsDead() => m_health <= 0f;
    // No intro, teleport, dodge or minor action exists in this world.
    public bool InIntro() => false;
    public bool IsTeleporting() => false;
    public bool InDodge() => false;
    public bool IsBlocking() => m_blocking;
    public bool InMinorAction() => false;
    public bool CanMove() => !IsDead();
    public bool IsAttached() => Array.Exists(FindObjectsByType<ShipControlls>(FindObjectsSortMode.None), helm => helm.m_user == this);
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemData m_rightItem;
    public ItemData m_leftItem;
    public ItemData m_shoulderItem;
    public ItemData m_utilityItem;
    public int m_attacksStarted;
    // The right hand shows a copy of the held item prefab's "attach" child.
    public GameObject m_rightVisual;

    public Inventory GetInventory() => m_inventory;

    // The stock world's equipment: two-handed weapons and tools in the right hand, capes on the shoulder.
    public bool EquipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item == m_rightItem || item == m_leftItem || item == m_shoulderItem || item == m_utilityItem) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemType.TwoHandedWeapon or ItemType.Tool:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            default: return false;
        }
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        SetupEquipment();
    }

    public ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public void SetupEquipment()
    {
        if (!IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_rightItem, Hash(m_rightItem));
        zdo.Set(ZDOVars.s_leftItem, Hash(m_leftItem));
        if (m_rightVisual != null) Destroy(m_rightVisual);
        Transform model = m_rightItem?.m_dropPrefab == null ? null : m_rightItem.m_dropPrefab.transform.Find("attach");
        m_rightVisual = model == null ? null : Instantiate(model.gameObject, transform);
        static int Hash(ItemData item) => item?.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
    }
}

public class Player : Humanoid
{
    [Serializable]
    public class Food
    {
        public string m_name;
        public float m_time;
    }

    public static Player m_localPlayer;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public List<Food> m_foods = new();
    public List<string> m_messages = new();
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_run;
    public Vector3 m_lastPosition;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan { m_character = this };
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_lastPosition = transform.position;
        if (IsOwner() && GetPlayerID() == 0L) m_nview.GetZDO().Set(ZDOVars.s_playerID, (long)UnityEngine.Random.Range(1, int.MaxValue));
    }

    public long GetPlayerID() => m_nview.Valid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public List<Food> GetFoods() => m_foods;

    // Up to three foods; one may be eaten again once half its time has passed.
    public bool EatFood(ItemData item)
    {
        ItemData.SharedData shared = item.m_shared;
        if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) return false;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : shared.m_name;
        Food food = m_foods.Find(known => known.m_name == name);
        if (food == null)
        {
            if (m_foods.Count >= 3) return false;
            m_foods.Add(food = new Food { m_name = name });
        }
        else if (food.m_time > shared.m_foodBurnTime * 0.5f) return false;
        food.m_time = shared.m_foodBurnTime;
        return true;
    }

    /// <summary>
    /// Keeps only the text and drops the oldest entry once 50 are held. Type, amount and icon are
    /// ignored, where the game shows the message on its HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_messages.Count >= 50) m_messages.RemoveAt(0);
        m_messages.Add(msg);
    }

    /// <summary>
    /// Jump, crouch, autoRun and dodge are accepted and ignored, and blockHold only feeds
    /// m_blocking. In the game these inputs drive their own actions.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = block || blockHold;
        m_run = run;
    }

    // Burns the foods, walks or runs along the ground, and starts an attack with the held weapon.
    public void Update()
    {
        if (this != m_localPlayer || !IsOwner()) return;
        float dt = Time.deltaTime;
        for (int i = m_foods.Count - 1; i >= 0; i--)
            if ((m_foods[i].m_time -= dt) <= 0f) m_foods.RemoveAt(i);
        if (CanMove() && m_moveDir.sqrMagnitude > 0.0001f)
        {
            Vector3 step = Vector3.ProjectOnPlane(m_moveDir, Vector3.up).normalized * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
            Vector3 next = transform.position + step;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(next, out float ground)) next.y = ground;
            transform.position = next;
            if (step.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(step);
        }
        if (m_body != null && dt > 0f) m_body.linearVelocity = (transform.position - m_lastPosition) / dt;
        m_lastPosition = transform.position;
        if ((m_attack || m_attackHold || m_secondaryAttack || m_secondaryAttackHold) && GetCurrentWeapon() != null && !IsDead()) m_attacksStarted++;
        m_attack = m_secondaryAttack = false;
    }
}
