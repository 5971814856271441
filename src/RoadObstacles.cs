/*
 * Clears small obstacles from a box in front of a driver. Overlapping colliders are resolved by
 * FindObstacle to a small rock, a tree-growing plant, or a low sapling or small tree. Targets
 * outside the path width, off the ground, or where the driver may not work the terrain are
 * skipped, and the rest take a hit credited to the driver. Contacts and Seen are static buffers
 * shared by every call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrenia.AlriRio
{
    internal static class RoadObstacles
    {
        /// <summary>
        /// Holds at most 96 contacts; any further overlaps are not returned by the query.
        /// </summary>
        private static readonly Collider[] Contacts = new Collider[96];
        private static readonly HashSet<Component> Seen = new HashSet<Component>();
        private static readonly int Layers = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "piece_nonsolid");
        internal static void Clear(Vector3 center, Vector3 direction, float width, Player driver)
        {
            Vector3 contactCenter = center;
            // Anchors the box to the ground height when one is found, otherwise to the given
            // centre.
            if (FarmSoil.TryGround(center, out Vector3 groundedCenter, out _)) contactCenter = groundedCenter;
            // The box spans the width across, 2.9 high centred 0.68 up (about 0.77 below to 2.13
            // above ground), and 2.1 along the direction.
            int count = Physics.OverlapBoxNonAlloc(contactCenter + Vector3.up * 0.68f, new Vector3(width * 0.5f, 1.45f, 1.05f),
                Contacts, Quaternion.LookRotation(direction), Layers, QueryTriggerInteraction.Collide);
            Vector3 across = Vector3.Cross(Vector3.up, direction);
            // Several colliders can belong to one obstacle; Seen makes each obstacle take a single
            // hit per call.
            Seen.Clear();
            for (int i = 0; i < count; i++)
            {
                Component obstacle = FindObstacle(Contacts[i], out bool rock);
                if (obstacle == null || !Seen.Add(obstacle)) continue;
                Vector3 position = obstacle.transform.position;
                // The box is rotated and grounded, so each target's sideways offset from the
                // original centre is checked again against half the width.
                if (Mathf.Abs(Vector3.Dot(position - center, across)) > width * 0.5f ||
                    !FarmSoil.TryGround(position, out _, out _) ||
                    !FarmSoil.AllowsTerrainWork(position, driver.GetPlayerID(), 0.4f)) continue;
                // Rocks take pickaxe damage, WearNTear targets plain damage, and trees chop damage
                // with a little plain damage.
                HitData hit = new HitData
                {
                    m_damage = rock ? new HitData.DamageTypes { m_pickaxe = 240f } : obstacle is WearNTear ? new HitData.DamageTypes { m_damage = 160f } :
                        new HitData.DamageTypes { m_chop = 180f, m_damage = 25f },
                    m_point = Contacts[i].bounds.ClosestPoint(contactCenter + Vector3.up * 0.4f),
                    m_hitCollider = Contacts[i],
                    m_dir = direction,
                    m_toolTier = 2,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_skill = rock ? Skills.SkillType.Pickaxes : Skills.SkillType.WoodCutting
                };
                hit.SetAttacker(driver);
                ((IDestructible)obstacle).Damage(hit);
            }
        }

        /// <summary>
        /// Checks in order: small rock, then a plant that grows into a tree, then a tree or
        /// destructible that passes the size, piece and name checks.
        /// </summary>
        private static Component FindObstacle(Collider collider, out bool rock)
        {
            Destructible destructible = collider.GetComponentInParent<Destructible>();
            rock = destructible != null && FarmStoneRake.IsSmallRock(destructible, collider);
            if (rock) return destructible;
            Plant plant = collider.GetComponentInParent<Plant>();
            if (plant != null && plant.m_grownPrefabs.Any(p => p != null && p.GetComponent<TreeBase>() != null))
                return plant.GetComponent<WearNTear>() ?? (Component)plant.GetComponent<Destructible>();
            Component target = collider.GetComponentInParent<TreeBase>();
            if (target == null) target = destructible;
            // Skips colliders taller than 4.1 and anything that is a built piece.
            if (target == null || collider.bounds.size.y > 4.1f || target.GetComponent<Piece>() != null) return null;
            string prefab = Utils.GetPrefabName(target.gameObject);
            // Only prefab names containing "sapling" or starting with one of the small tree
            // prefixes are cleared.
            if (!prefab.Contains("sapling", System.StringComparison.OrdinalIgnoreCase) &&
                !prefab.StartsWith("Beech_small", System.StringComparison.OrdinalIgnoreCase) &&
                !prefab.StartsWith("Birch_small", System.StringComparison.OrdinalIgnoreCase) &&
                !prefab.StartsWith("FirTree_small", System.StringComparison.OrdinalIgnoreCase) &&
                !prefab.StartsWith("PineTree_small", System.StringComparison.OrdinalIgnoreCase)) return null;
            return target;
        }
    }
}
