/*
 * Gives two sausage meals passive perks for the local player. Harmony postfixes on SEMan's swim
 * and run stamina modifiers scale the by-reference value by 0.85 or 0.9 while the matching food is
 * active.
 */
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class EarlyFoodPerks
{
    internal const string NeckSausage = "solrenia_meal_neck_sausage";
    internal const string DeerSausage = "solrenia_meal_deer_sausage";
    const float SwimMultiplier = 0.85f;
    const float SprintMultiplier = 0.9f;

    internal static void Apply(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(SwimmingPatch)).Patch();
        harmony.CreateClassProcessor(typeof(SprintingPatch)).Patch();
    }

    /// <summary>
    /// True only for the local player when a food with this name still has time left. Other
    /// characters and remote players never match.
    /// </summary>
    static bool Ate(Character character, string id)
    {
        if (!(character is Player player) || player != Player.m_localPlayer) return false;
        var foods = player.GetFoods();
        for (int i = 0; i < foods.Count; i++)
            if (foods[i].m_name == id && foods[i].m_time > 0f) return true;
        return false;
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySwimStaminaUsage))]
    static class SwimmingPatch
    {
        /// <summary>
        /// __1 is the method's second argument, passed by reference. With the sausage active, a
        /// value of 10 becomes 8.5.
        /// </summary>
        static void Postfix(Character ___m_character, ref float __1)
        {
            if (Ate(___m_character, NeckSausage)) __1 *= SwimMultiplier;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
    static class SprintingPatch
    {
        /// <summary>
        /// Same pattern with 0.9, so a value of 10 becomes 9.
        /// </summary>
        static void Postfix(Character ___m_character, ref float __1)
        {
            if (Ate(___m_character, DeerSausage)) __1 *= SprintMultiplier;
        }
    }
}
