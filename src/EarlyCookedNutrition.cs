/*
 * Raises food, stamina and eitr by a quarter for a fixed list of stock meal prefabs in an
 * ObjectDB. Each shared item definition is changed only once.
 */
namespace Solrenia.AlriRio;

using System.Collections.Generic;
using System.Runtime.CompilerServices;

internal static class EarlyCookedNutrition
{
  private const float Multiplier = 1.25f;
  private static readonly object Applied = new();
  /// <summary>
  /// Weak keys mark shared data that has already been scaled without keeping it alive. Calling
  /// Apply again on the same definitions does nothing, while freshly built definitions are scaled
  /// again.
  /// </summary>
  private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, object> Updated = new();
  private static readonly HashSet<string> StockMeals =
  [
    "BakedPoteitr", "BlackSoup", "BloodPudding", "BoarJerky", "Bread", "CarrotSoup",
    "CookedAsksvinMeat", "CookedBjornMeat", "CookedBoneMawSerpentMeat", "CookedBugMeat", "CookedChickenMeat",
    "CookedDeerMeat", "CookedEgg", "CookedHareMeat", "CookedLoxMeat", "CookedMeat", "CookedMooseMeat",
    "CookedSealBlubber", "CookedVoltureMeat", "CookedWolfMeat", "DeerStew", "Eyescream", "FeastAshlands",
    "FeastBlackforest", "FeastDeepNorth", "FeastMeadows", "FeastMistlands", "FeastMountains", "FeastOceans",
    "FeastPlains", "FeastSwamps", "FierySvinstew", "FishAndBread", "FishCooked", "FishSoup", "FishWraps",
    "HoneyGlazedChicken", "KaleChips", "Lingondricka", "LoxPie", "MagicallyStuffedShroom", "MarinatedGreens",
    "MashedMeat", "MeatballsMashedPoteitr", "MeatPlatter", "MinceMeatSauce", "MisthareSupreme", "MooseKebab",
    "MushroomOmelette", "NeckTailGrilled", "OatMilk", "OatmealLingonberryJam", "OnionSoup", "OvenPancake",
    "Pancakes", "PiquantPie", "PulledBear", "QueensJam", "RoastedCrustPie", "Salad", "Sausages",
    "ScorchingMedley", "SealSoup", "SeekerAspic", "SerpentMeatCooked", "SerpentStew", "ShocklateSmoothie",
    "SizzlingBerryBroth", "SmokedFish", "SmokedMooseMeat", "SparklingShroomshake", "SpicyMarmalade",
    "TurnipStew", "VikingCupcake", "WolfJerky", "WolfMeatSkewer", "YggdrasilPorridge",
  ];

  internal static void Apply(ObjectDB db)
  {
    foreach (string name in StockMeals)
    {
      // Names without a prefab or ItemDrop are skipped silently.
      if (db.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared is not { } shared || Updated.TryGetValue(shared, out _))
      {
        continue;
      }

      Updated.Add(shared, Applied);
      // A meal giving 30 food ends up with 37.5.
      shared.m_food *= Multiplier;
      shared.m_foodStamina *= Multiplier;
      shared.m_foodEitr *= Multiplier;
    }
  }
}
