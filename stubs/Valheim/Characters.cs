// Stand-in for the game's characters, the player, hits and skills, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using ItemType = ItemDrop.ItemData.ItemType;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemData item);
}

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public int m_toolTier;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public ZDOID m_attacker = ZDOID.None;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject found = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return found != null ? found.GetComponent<Character>() : null;
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
}

public class WeaponLoadState : MonoBehaviour
{
    public bool m_loaded;
}

public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // No status effect of the stock game changes these costs here; they stay at least zero.
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse = Mathf.Max(0f, staminaUse);
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) => drain = Mathf.Max(0f, drain);
}

public class Character : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public SEMan m_seman;
    public Rigidbody m_body;
    public Vector3 m_moveDir;
    public float m_health = 25f;
    public bool m_blocking;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => transform.forward;
    public bool IsDead() => m_health <= 0f;
    public bool InIntro() => false;
    public bool IsTeleporting() => false;
    public bool InDodge() => false;
    public bool IsBlocking() => m_blocking;
    public bool InMinorAction() => false;
    public bool CanMove() => !IsDead();
    public bool IsAttached() => false;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public void Damage(HitData hit)
    {
        if (IsOwner() && !IsDead()) m_health -= hit.m_damage.GetTotalDamage();
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemData m_rightItem;
    public ItemData m_leftItem;
    public ItemData m_shoulderItem;
    public ItemData m_utilityItem;
    public Attack m_currentAttack;
    public int m_attacksStarted;

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemType.Shield or ItemType.Bow or ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType != ItemType.Shield) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Torch or ItemType.Tool or ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false);
                if (item.m_shared.m_itemType is not (ItemType.OneHandedWeapon or ItemType.Torch)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            default: return false;
        }
        item.m_equipped = true;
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
        item.m_equipped = false;
        SetupEquipment();
    }

    public bool IsItemEquiped(ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_shoulderItem || item == m_utilityItem);

    public ItemData GetCurrentWeapon() =>
        m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem
        : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        m_currentAttack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        m_attacksStarted++;
        return true;
    }

    public void SetupEquipment()
    {
        if (!IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_rightItem, Hash(m_rightItem));
        zdo.Set(ZDOVars.s_leftItem, Hash(m_leftItem));
        m_rightVisual = ShowHeld(m_rightVisual, m_rightItem);
        m_leftVisual = ShowHeld(m_leftVisual, m_leftItem);
        static int Hash(ItemData item) => item?.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
    }

    // The hands show a copy of the held item prefab's "attach" child.
    public GameObject m_rightVisual, m_leftVisual;

    public GameObject ShowHeld(GameObject shown, ItemData item)
    {
        if (shown != null) Destroy(shown);
        Transform model = item?.m_dropPrefab == null ? null : item.m_dropPrefab.transform.Find("attach");
        return model == null ? null : Instantiate(model.gameObject, transform);
    }
}

public class Player : Humanoid
{
    [Serializable]
    public class Food
    {
        public string m_name;
        public ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public List<Food> m_foods = new();
    public List<string> m_messages = new();
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_blockHold, m_jump, m_crouch, m_run, m_autoRun, m_dodge;
    public Vector3 m_lastPosition;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_lastPosition = transform.position;
        if (IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_playerID) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_playerID, (long)UnityEngine.Random.Range(1, int.MaxValue));
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public List<Food> GetFoods() => m_foods;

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
        food.m_item = item;
        food.m_time = shared.m_foodBurnTime;
        food.m_health = shared.m_food;
        food.m_stamina = shared.m_foodStamina;
        food.m_eitr = shared.m_foodEitr;
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_messages.Count >= 50) m_messages.RemoveAt(0);
        m_messages.Add(msg);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blockHold = blockHold;
        m_blocking = block || blockHold;
        m_jump = jump;
        m_crouch = crouch;
        m_run = run;
        m_autoRun = autoRun;
        m_dodge = dodge;
    }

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
        if (m_attack || m_attackHold) StartAttack(null, false);
        else if (m_secondaryAttack || m_secondaryAttackHold) StartAttack(null, true);
        m_attack = m_secondaryAttack = m_jump = m_dodge = false;
    }
}
