using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

// Finds what a Surtling tool aims at, strikes it as the player, and gathers the
// drops of those strikes into the engine pack first, then the inventory.
internal static class SurtlingHarvest
{
    private const string StrikerKey = "solrenia.alririo.surtling.striker";
    private const float Reach = 2.8f;
    private const float CollectRange = 12f;
    /// <summary>
    /// Damage of one work pulse. At one pulse per 0.19 s that is about 84 a second.
    /// </summary>
    private const float PulseDamage = 16f;
    private static readonly int TargetLayers = LayerMask.GetMask("Default", "static_solid",
        "Default_small", "terrain");
    private static List<ItemDrop> drops;
    /// <summary>
    /// Set only while a strike is applied, so the drops it spawns carry the striker.
    /// </summary>
    private static ZDOID striker;

    internal static void Apply(Harmony harmony)
    {
        drops = (List<ItemDrop>)AccessTools.Field(typeof(ItemDrop), "s_instances").GetValue(null);
        harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"),
            postfix: new HarmonyMethod(typeof(SurtlingHarvest), nameof(TagDrop)));
        // Equipping the pack shows its contents in the container screen.
        harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)),
            postfix: new HarmonyMethod(typeof(SurtlingBackpack), "OpenOnEquip"));
    }

    /// <summary>
    /// The aim ray goes first; a level ray at knee height then finds logs and low rocks.
    /// </summary>
    internal static bool FindTarget(Player player, bool chainsaw, out IDestructible target, out RaycastHit hit)
    {
        Vector3 ahead = player.transform.forward;
        ahead.y = 0f;
        if ((Physics.Raycast(player.GetEyePoint(), player.GetLookDir(), out hit, Reach, TargetLayers)
                && (target = Fits(hit.collider, chainsaw)) != null)
            || (Physics.Raycast(player.transform.position + Vector3.up * 0.5f, ahead.normalized, out hit,
                Reach, TargetLayers) && (target = Fits(hit.collider, chainsaw)) != null)) return true;
        target = null;
        return false;
    }

    private static IDestructible Fits(Collider collider, bool chainsaw)
    {
        // A stump is a Destructible of the tree kind; rocks and ore deposits are named so.
        Destructible part = collider.GetComponentInParent<Destructible>();
        bool woody = part != null && part.GetDestructibleType() == DestructibleType.Tree;
        if (chainsaw)
        {
            TreeBase tree = collider.GetComponentInParent<TreeBase>();
            if (tree != null) return tree;
            TreeLog log = collider.GetComponentInParent<TreeLog>();
            if (log != null) return log;
            return woody ? part : null;
        }
        MineRock5 vein = collider.GetComponentInParent<MineRock5>();
        if (vein != null) return vein;
        MineRock ore = collider.GetComponentInParent<MineRock>();
        if (ore != null) return ore;
        return part != null && !woody && Utils.GetPrefabName(part.gameObject)
            .IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0 ? part : null;
    }

    internal static void Strike(Player player, bool chainsaw, IDestructible target, RaycastHit hit)
    {
        var blow = new HitData
        {
            m_damage = chainsaw ? new HitData.DamageTypes { m_chop = PulseDamage }
                : new HitData.DamageTypes { m_pickaxe = PulseDamage },
            m_toolTier = 2,
            m_point = hit.point,
            m_dir = player.transform.forward,
            m_hitCollider = hit.collider,
            m_hitType = HitData.HitType.PlayerHit,
            m_skill = chainsaw ? Skills.SkillType.WoodCutting : Skills.SkillType.Pickaxes
        };
        blow.SetAttacker(player);
        // Restored in finally so a throw or nested strike cannot leave later drops tagged.
        ZDOID previous = striker;
        striker = player.GetZDOID();
        try { target.Damage(blow); }
        finally { striker = previous; }
    }

    private static void TagDrop(ZNetView ___m_nview)
    {
        if (!striker.IsNone() && ___m_nview != null && ___m_nview.IsValid() && ___m_nview.IsOwner())
            ___m_nview.GetZDO().Set(StrikerKey, striker);
    }

    internal static void Collect(Player player, Inventory cargo)
    {
        ZDOID id = player.GetZDOID();
        Vector3 position = player.transform.position;
        for (int d = drops.Count - 1; d >= 0; d--)
        {
            ItemDrop drop = drops[d];
            if (drop == null || (drop.transform.position - position).sqrMagnitude
                > CollectRange * CollectRange) continue;
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetZDOID(StrikerKey) != id) continue;
            // A non-owner only asks for ownership; a later pass collects the drop.
            if (!view.IsOwner()) { drop.RequestOwn(); continue; }
            drop.Load();
            ItemDrop.ItemData item = drop.m_itemData;
            int taken = Store(cargo, item, item.m_stack);
            taken += Store(player.GetInventory(), item, item.m_stack - taken);
            if (taken == item.m_stack) view.Destroy();
            else if (taken > 0) drop.SetStack(item.m_stack - taken);
        }
    }

    /// <summary>
    /// Adds the largest part of amount that fits and returns it; 0 without cargo.
    /// </summary>
    internal static int Store(Inventory cargo, ItemDrop.ItemData item, int amount)
    {
        if (cargo == null) return 0;
        int fit = amount;
        while (fit > 0 && !cargo.CanAddItem(item, fit)) fit--;
        if (fit <= 0) return 0;
        ItemDrop.ItemData stored = item.Clone();
        stored.m_stack = fit;
        return cargo.AddItem(stored) ? fit : 0;
    }
}
