/*
 * Uses Harmony hooks to turn fish that spawn naturally into school leaders, each with up to four
 * followers that keep a formation around it. BeginSpawn opens a list for fish spawn entries,
 * NoteSpawn adds every Fish that wakes during that Spawn call, and CompleteSpawn stocks a school
 * around each collected fish. Leader and followers share a school id in their ZDO, and Follow
 * later steers each follower to its numbered slot. The currentSpawn list is static state shared by
 * these hooks; RestoreSpawn puts back the caller's list after each Spawn call, so nested calls
 * each keep their own list.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio
{
	internal static class FishingSchools
	{
		private const string School = "gunnr.fishing.school.id";
		private const string Position = "gunnr.fishing.school.position";
		/// <summary>
		/// Spawn entries that have already been adjusted, so an entry reached again from another
		/// SpawnSystem is not doubled a second time.
		/// </summary>
		private static readonly HashSet<SpawnSystem.SpawnData> Tuned = new HashSet<SpawnSystem.SpawnData>();
		private static List<Fish> currentSpawn;
		private static ConfigEntry<bool> enabled;
		internal static bool Enabled { get { return enabled?.Value == true; } }

		internal static void Apply(Harmony harmony, ConfigFile config)
		{
			enabled = config.Bind("Fishing", "FishSchools",
				LegacyGunnrConfig.Default("Fishing", "FishSchools", true),
				"Give naturally spawning fish up to four swimming followers, with mostly small fish and occasional larger ones.");
			harmony.Patch(AccessTools.Method(typeof(SpawnSystem), "Spawn"), Hook(nameof(BeginSpawn)), Hook(nameof(CompleteSpawn)), null, Hook(nameof(RestoreSpawn)));
			harmony.Patch(AccessTools.Method(typeof(Fish), "Awake"), null, Hook(nameof(NoteSpawn)));
			harmony.Patch(AccessTools.Method(typeof(Fish), "RandomizeWaypoint"), null, Hook(nameof(Follow)));
			harmony.Patch(AccessTools.Method(typeof(SpawnSystem), "Awake"), null, Hook(nameof(FishPopulation)));
		}

		private static void FishPopulation(SpawnSystem __instance)
		{
			if (!Enabled) return;
			foreach (SpawnSystemList list in __instance.m_spawnLists)
				if (list != null)
					foreach (SpawnSystem.SpawnData entry in list.m_spawners)
						if (entry.m_prefab != null && entry.m_prefab.GetComponent<Fish>() != null && Tuned.Add(entry))
						{
							// Doubles the cap within 5..24; for example 2 becomes 5, 6 becomes 12
							// and 15 becomes 24.
							entry.m_maxSpawned = Mathf.Clamp(entry.m_maxSpawned * 2, 5, 24);
							// The school supplies the grouping, so each spawn produces a single
							// leader.
							entry.m_groupSizeMin = entry.m_groupSizeMax = 1;
						}
		}

		private static void BeginSpawn(SpawnSystem.SpawnData __0, out List<Fish> __state)
		{
			// Keeps the outer list so RestoreSpawn can put it back after this call.
			__state = currentSpawn;
			currentSpawn = Enabled && __0.m_prefab != null && __0.m_prefab.GetComponent<Fish>() != null ? new List<Fish>(1) : null;
		}

		private static void NoteSpawn(Fish __instance) { currentSpawn?.Add(__instance); }

		private static void CompleteSpawn(SpawnSystem.SpawnData __0)
		{
			// Cleared before stocking, so followers instantiated here wake with no list open and
			// are never made leaders themselves.
			List<Fish> fish = currentSpawn;
			currentSpawn = null;
			if (fish == null) return;
			foreach (Fish lead in fish) StockSchool(lead, __0.m_prefab);
		}

		/// <summary>
		/// Runs as a finalizer, so the list is restored even when Spawn throws.
		/// </summary>
		private static void RestoreSpawn(List<Fish> __state) { currentSpawn = __state; }

		private static void StockSchool(Fish lead, GameObject prefab)
		{
			ZNetView netView = lead.GetComponent<ZNetView>();
			// Only the owner writes the school tags to the ZDO.
			if (netView == null || !netView.IsValid() || !netView.IsOwner()) return;
			ZDO data = netView.GetZDO();
			string school = Guid.NewGuid().ToString("N");
			data.Set(School, school);
			// Slot -1 marks the leader, and FindLeader matches on it; followers take slots 1 to 4.
			data.Set(Position, -1);

			ItemDrop leadFish = lead.GetComponent<ItemDrop>();
			// A lead below quality 2 is upsized 42% of the time, and 16% of those become 3 instead
			// of 2.
			if (leadFish != null && leadFish.m_itemData.m_quality < 2 && UnityEngine.Random.value < 0.42f)
				SizeFish(leadFish, netView, UnityEngine.Random.value < 0.16f ? 3 : 2);

			float angle = UnityEngine.Random.Range(0f, 360f);
			Vector3 centre = lead.transform.position;
			int placed = 0;
			// The 137.5-degree step spreads tries around the lead, and the radius cycles 1.05,
			// 1.43, 1.81, 2.19 and 2.57; at most 24 tries are made for four followers.
			for (int attempt = 0; attempt < 24 && placed < 4; attempt++)
			{
				Vector3 direction = Quaternion.Euler(0f, angle + attempt * 137.5f, 0f) * Vector3.forward;
				Vector3 candidate = centre + direction * (1.05f + 0.38f * (attempt % 5));
				float surface;
				float floor;
				if (!WaterDepth(candidate, out surface, out floor)) continue;
				if (surface - floor < Mathf.Max(0.6f, lead.m_minDepth)) continue;
				// Sets the follower slightly below the lead, kept at least 0.3 above the floor and
				// 0.24 under the surface.
				candidate.y = Mathf.Clamp(centre.y - UnityEngine.Random.Range(0.02f, 0.25f), floor + 0.3f, surface - 0.24f);
				GameObject member = UnityEngine.Object.Instantiate(prefab, candidate, lead.transform.rotation);
				ZNetView memberNet = member.GetComponent<ZNetView>();
				// The slot counter only rises for a valid follower, so slots stay 1, 2, 3, 4 with
				// no gaps.
				if (memberNet == null || !memberNet.IsValid())
					continue;
				memberNet.GetZDO().Set(School, school);
				memberNet.GetZDO().Set(Position, ++placed);
				ItemDrop memberFish = member.GetComponent<ItemDrop>();
				if (memberFish != null)
				{
					float roll = UnityEngine.Random.value;
					// Follower size odds: 2.5% size 4, 7.5% size 3, 30% size 2, otherwise 1.
					SizeFish(memberFish, memberNet, roll < 0.025f ? 4 : roll < 0.1f ? 3 : roll < 0.4f ? 2 : 1);
				}
			}
		}

		private static void SizeFish(ItemDrop fish, ZNetView net, int size)
		{
			// Clamped to the item's max quality, at least 1; size 4 on a fish whose max is 3 gives
			// 3.
			fish.SetQuality(Mathf.Clamp(size, 1, Mathf.Max(1, fish.m_itemData.m_shared.m_maxQuality)));
			// Saved to the ZDO so the size is kept on the networked object.
			ItemDrop.SaveToZDO(fish.m_itemData, net.GetZDO());
		}

		/// <summary>
		/// Postfix to RandomizeWaypoint that replaces the fish's new waypoint with its school slot.
		/// </summary>
		private static void Follow(Fish __instance, ZNetView ___m_nview, FishingFloat ___m_waypointFF,
			ref Vector3 ___m_waypoint, ref bool ___m_haveWaypoint, ref float ___m_swimTimer, ref bool __result)
		{
			if (!Enabled || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() ||
				___m_waypointFF != null || __instance.IsHooked() || __instance.IsOutOfWater()) return;
			ZDO data = ___m_nview.GetZDO();
			int position = data.GetInt(Position);
			// Leaders (-1) and fish at slot 0 or below keep the waypoint the game picked.
			if (position <= 0) return;
			Transform leader = FindLeader(data.GetString(School), __instance.transform.position);
			if (leader == null) return;

			Vector3 at = leader.position;
			// Odd slots sit to the right and even to the left; slots 1 and 2 are 0.25 ahead at
			// 0.95 sideways, and slots 3 and 4 are 1.1 behind at 1.35, so slot 3 is at forward
			// -1.1, right +1.35.
			float side = (position % 2 == 0 ? -1f : 1f) * (position == 1 || position == 2 ? 0.95f : 1.35f);
			Vector3 place = at + leader.forward * (position == 1 || position == 2 ? 0.25f : -1.1f) + leader.right * side;
			float surface;
			float floor;
			if (!WaterDepth(place, out surface, out floor)) return;
			if (surface - floor < Mathf.Max(0.6f, __instance.m_minDepth)) return;
			// Each slot swims 0.1 deeper than the leader per slot number, held inside the water
			// column.
			place.y = Mathf.Clamp(at.y - 0.1f * position, floor + 0.27f, surface - 0.2f);
			___m_waypoint = place;
			___m_haveWaypoint = true;
			___m_swimTimer = UnityEngine.Random.Range(0.65f, 1.3f);
			// Reports that a waypoint was set.
			__result = true;
		}

		private static Transform FindLeader(string school, Vector3 origin)
		{
			if (string.IsNullOrEmpty(school)) return null;
			foreach (IMonoUpdater updater in Fish.Instances)
			{
				Fish candidate = updater as Fish;
				// Only fish within 30 units are checked, comparing squared distance against 900.
				if (candidate == null || (candidate.transform.position - origin).sqrMagnitude > 30f * 30f) continue;
				ZNetView view = candidate.GetComponent<ZNetView>();
				if (view == null || !view.IsValid()) continue;
				ZDO data = view.GetZDO();
				if (data != null && data.GetInt(Position) == -1 && data.GetString(School) == school)
					return candidate.transform;
			}
			return null;
		}

		internal static bool WaterDepth(Vector3 point, out float surface, out float floor)
		{
			surface = Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
			// True only when ground height is known and the water level is above
			// CanoeWater.MissingWater.
			return ZoneSystem.instance.GetGroundHeight(point, out floor) && surface > CanoeWater.MissingWater;
		}

		/// <summary>
		/// Builds a HarmonyMethod for a static method of this class by name.
		/// </summary>
		internal static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(FishingSchools), name); }
	}
}
